/*
 * An exception that carries a string Code beside its message.
 */
using System;

namespace SolbeRa.Skills;

public sealed class SkillStorageException : Exception
{
    public string Code { get; }
    public SkillStorageException(string code, string message) : base(message) { Code = code; }
}
