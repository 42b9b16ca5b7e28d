/*
 * Splits an upload into a source that reads bytes at any offset and can detect a change since it
 * was opened, and a transport that sends hashed chunks, reports received ranges, then completes or
 * aborts.
 */
using System;
using System.Collections.Generic;

namespace SolbeRa.Transfer;

internal interface IUploadSource : IDisposable
{
    long Length { get; }

    int Read(long offset, byte[] buffer, int bufferOffset, int count);

    bool ChangedSinceOpen();
}

internal interface IUploadTransport
{
    int PutChunk(long offset, long total, byte[] buffer, int count, string sha256Hex);

    int GetReceived(out List<KeyValuePair<long, long>> ranges);

    int Complete(long size, string sha256Hex);

    void Abort(string reason);
}

internal enum UploadOutcome
{
    Completed = 0,
    Failed = 1,
    Superseded = 2,
    Cancelled = 3,
}
