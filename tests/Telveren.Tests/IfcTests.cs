using System.IO.Compression;
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Cyretec.Backend;
using SolbeRa.Diagnostics;
using SolbeRa.IFC.Common;
using SolbeRa.Rendering;
using SolbeRa.Rpc;
using SolbeRa.Skills;
using SolbeRa.UI;

namespace Telveren.Tests;

/// <summary>A model element whose reading fails, as a damaged element does.</summary>
public class DamagedElement : Element
{
    /// <summary>
    /// Any read of Name throws, so extracting this element fails; setting Name is ignored.
    /// </summary>
    public override string Name { get => throw new InvalidOperationException("element is damaged"); set { } }
}

public class IfcTests : IDisposable
{
    private readonly TempFolder _temp = new();
    /// <summary>
    /// Every message the IFC command hub sends outward, collected in order.
    /// </summary>
    private readonly List<IFCMessageBase> _toDranevik = new();
    /// <summary>
    /// Commands report to Console, which the constructor redirects here so the tests can read their
    /// messages.
    /// </summary>
    private readonly StringWriter _console = new();
    private readonly TextWriter _originalConsole = Console.Out;
    private readonly UIApplication _app;
    private readonly Document _doc;
    private readonly PanelBridge _bridge;

    public IfcTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _temp.Path);
        Console.SetOut(_console);
        var application = new Application("2026");
        _app = new UIApplication(new UIControlledApplication(new ControlledApplication("2026")), application);
        _doc = new Document(application, "Корпус 1", Path.Combine(_temp.Sub("project"), "k1.rvt"));
        _app.ActiveUIDocument = new UIDocument(_doc);
        IFCCommandHub.Start(_toDranevik.Add);
        // A bridge with empty backend URL and token and with local skill storage, for tests that
        // need no diagnostics relay.
        _bridge = new PanelBridge("2026", "", "machine", "", new SkillStorage(_temp.Sub("skills")), new SkillConfirmationService());
    }

    public void Dispose()
    {
        Console.SetOut(_originalConsole);
        _temp.Dispose();
    }

    // A ribbon button press, then the host's idle moment that runs the raised event.
    private void Press(IExternalCommand command)
    {
        string message = "";
        Assert.Equal(Result.Succeeded, command.Execute(new ExternalCommandData(_app), ref message, new ElementSet()));
        // Exactly one raised event must run, so each command queues a single unit of work for the
        // host's idle time.
        Assert.Equal(1, ExternalEvent.RunRaised(_app));
    }

    /// <summary>
    /// A text parameter. Left without a value, it holds nothing, as the fix targets below need.
    /// </summary>
    private static Parameter Text(string name, string value = null) => new(name, StorageType.String, value);

    [Fact]
    public void ValidateHandsDranevikASnapshotOfTheActiveModel()
    {
        // The snapshot must copy this elevation unchanged as LevelElevationFt (9.5).
        var level = _doc.Add(new Level { Name = "Этаж 1", Elevation = 9.5 }, BuiltInCategory.OST_Levels);
        var symbol = _doc.Add(new FamilySymbol { FamilyName = "Дверь однопольная", Name = "900x2100" }, BuiltInCategory.OST_Doors);
        var door = _doc.Add(new FamilyInstance { Symbol = symbol, LevelId = level.Id }, BuiltInCategory.OST_Doors);
        door.AddParameter(Text("МССК Код", "ЭЛ.12.34"));
        door.AddParameter(new Parameter("Доп. Кол-во", StorageType.Integer, 2));
        door.AddParameter(Text("Наименование ЕИ по ОКЕИ", "штука"));
        door.AddParameter(new Parameter(BuiltInParameter.IFC_EXPORT_ELEMENT_AS, StorageType.String, "IfcDoor"));
        door.AddParameter(new Parameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "Д-1"));
        // Extraction must skip this element and report the skip in ExtractionWarnings, instead of
        // failing the whole snapshot.
        _doc.Add(new DamagedElement(), BuiltInCategory.OST_Walls);
        _doc.ProjectInformation.Number = "П-042";
        _doc.ProjectInformation.AddParameter(Text("ГИП", "Иванов"));

        Press(new IFCValidateCommand());

        // The press must post exactly one message: a validate request whose JSON type is
        // validate_request.
        var request = Assert.IsType<IFCValidateRequest>(Assert.Single(_toDranevik));
        using var json = JsonDocument.Parse(request.ToJson());
        Assert.Equal("validate_request", json.RootElement.GetProperty("type").GetString());
        var snapshot = request.Snapshot;
        Assert.Equal("Корпус 1", snapshot.DocumentTitle);
        Assert.Equal("П-042", snapshot.ProjectParameters["ProjectNumber"]);
        Assert.Equal("Иванов", snapshot.ProjectParameters["ГИП"]);
        // The door type itself is not a snapshot element; its family, name and id appear on the
        // instance instead.
        Assert.DoesNotContain(snapshot.Elements, e => e.UniqueId == symbol.UniqueId);
        var element = snapshot.Elements.Single(e => e.UniqueId == door.UniqueId);
        Assert.Equal(("Doors", "Дверь однопольная", "900x2100", symbol.Id.Value), (element.CategoryName, element.FamilyName, element.TypeName, element.TypeId));
        Assert.Equal(("Этаж 1", 9.5, "IfcDoor"), (element.LevelName, element.LevelElevationFt, element.IfcClass));
        Assert.Equal("ЭЛ.12.34", element.RusParameters["МССК Код"]);
        // An integer parameter is given as its text, so 2 becomes "2". Built-in parameters are
        // keyed by their enum name.
        Assert.Equal("2", element.RusParameters["Доп. Кол-во"]);
        Assert.Equal("штука", element.RusParameters["Наименование ЕИ по ОКЕИ"]);
        Assert.Equal("Д-1", element.BuiltInParameters["ALL_MODEL_MARK"]);
        Assert.Equal("Skipped 1 elements due to extraction error: First sample: InvalidOperationException: element is damaged", snapshot.ExtractionWarnings);
    }

    [Fact]
    public void FixAppliesTheLastFixRequestEachCommandInItsOwnTransaction()
    {
        var wall = _doc.Add(new Element { Name = "Стена 250" }, BuiltInCategory.OST_Walls);
        // Thickness starts at 0.2. The request sends "0,25", so a comma decimal must be read as
        // 0.25.
        wall.AddParameter(new Parameter("Толщина", StorageType.Double, 0.2));
        wall.AddParameter(Text("RUS_MSSK_Element_Code"));
        wall.AddParameter(Text("RUS_MSSK_Element_Name"));
        var room = _doc.Add(new SpatialElement { Name = "Кабинет" }, BuiltInCategory.OST_Rooms);
        room.AddParameter(Text("RUS_MSSK_SpaceAndZone_Code"));
        room.AddParameter(Text("RUS_MSSK_SpaceAndZone_Name"));
        var column = _doc.Add(new Element { Name = "Колонна" }, BuiltInCategory.OST_Columns);
        // The column has a code parameter but no name parameter, which sets up the failing command
        // c7.
        column.AddParameter(Text("RUS_MSSK_Element_Code", "старый"));
        var survey = _doc.Add(new BasePoint { IsShared = true }, BuiltInCategory.OST_SharedBasePoint);
        // A parameter on the shared survey point, keyed by a numeric built-in value, receives the
        // set_coordinate result.
        var northing = survey.AddParameter(new Parameter((BuiltInParameter)(-1150191), StorageType.Double, 0.0));

        string request = JsonSerializer.Serialize(new
        {
            type = "fix_request",
            commands = new object[]
            {
                new { command = "set_parameter", command_id = "c1", element_uniqueid = wall.UniqueId, parameter_name = "Толщина", value = "0,25" },
                new { command = "assign_mssk_code", command_id = "c2", element_uniqueid = room.UniqueId, mssk_code = "ПМ.01", mssk_name = "Помещение" },
                new { command = "assign_mssk_code", command_id = "c3", element_uniqueid = wall.UniqueId, mssk_code = "КС.02", mssk_name = "Стена" },
                new { command = "set_coordinate", command_id = "c4", component = "survey_point_northing", value = 10.0 },
                new { command = "create_shared_parameter", command_id = "c5", parameter_name = "RUS_IFC_Class", parameter_type = "Text", categories = new[] { "OST_Walls" } },
                new { command = "set_parameter", command_id = "c6", element_uniqueid = wall.UniqueId, parameter_name = "RUS_IFC_Class", value = "IfcWall" },
                // The code is written, then the missing name fails the command: its transaction rolls back.
                new { command = "assign_mssk_code", command_id = "c7", element_uniqueid = column.UniqueId, mssk_code = "КН.03", mssk_name = "Колонна" },
            },
        });
        // A fix request gets no immediate reply; its commands run when the fix command is pressed.
        Assert.Null(_bridge.Handle(request));

        Press(new IFCFixCommand());

        // Commands c1 through c6 succeed. The coordinate 10 is stored as 10 / 0.3048 ≈ 32.808,
        // metres to feet. c6 works only because c5 ran first and bound RUS_IFC_Class to walls.
        Assert.Equal(0.25, wall.LookupParameter("Толщина").AsDouble());
        Assert.Equal(("ПМ.01", "Помещение"), (room.LookupParameter("RUS_MSSK_SpaceAndZone_Code").AsString(), room.LookupParameter("RUS_MSSK_SpaceAndZone_Name").AsString()));
        Assert.Equal(("КС.02", "Стена"), (wall.LookupParameter("RUS_MSSK_Element_Code").AsString(), wall.LookupParameter("RUS_MSSK_Element_Name").AsString()));
        Assert.Equal(10 / 0.3048, northing.AsDouble(), 9);
        Assert.Equal("IfcWall", wall.LookupParameter("RUS_IFC_Class").AsString());
        // The new definition is appended to a shared-parameter file under the temp data folder,
        // and the application's shared-parameter filename ends empty.
        Assert.Contains("\tRUS_IFC_Class\tspec:text\tTELVEREN_IFC_Parameters\t",
            File.ReadAllText(Path.Combine(_temp.Path, "CYRETEC", "SharedParameters", "TELVEREN_SharedParams.txt")));
        Assert.Equal("", _doc.Application.SharedParametersFilename);
        // c7's rollback leaves the column's old code in place. The console reports 6 of 7 fixed,
        // plus c7's failure naming the missing parameter.
        Assert.Equal("старый", column.LookupParameter("RUS_MSSK_Element_Code").AsString());
        Assert.Contains("Исправлено 6 из 7", _console.ToString());
        Assert.Contains("✘ КУКАЙ: AssignMSSK КН.03 — Параметр 'RUS_MSSK_Element_Name' не найден", _console.ToString());
    }

    [Fact]
    public void ExportWritesTheIfcPacksItAndDeletesTheRawFile()
    {
        // A 3D view to export from; its id must appear in the exported text.
        var view = _doc.Add(new View3D { Name = "{3D}" }, BuiltInCategory.OST_Views);
        // The stem names both the raw .ifc and the archive; the request is kept for the next
        // export press.
        Assert.Null(_bridge.Handle("{\"type\":\"export_request\",\"options\":{\"file_name_stem\":\"Корпус\"}}"));

        Press(new IFCExportCommand());

        string folder = Path.Combine(_temp.Path, "project", "IFC");
        // Export writes into an IFC folder beside the project file, packs the .ifc into a .ifcZIP
        // and deletes the raw file.
        Assert.False(File.Exists(Path.Combine(folder, "Корпус.ifc")));
        using (var zip = ZipFile.OpenRead(Path.Combine(folder, "Корпус.ifcZIP")))
        {
            string ifc = new StreamReader(Assert.Single(zip.Entries, e => e.Name == "Корпус.ifc").Open()).ReadToEnd();
            Assert.Contains("IFC4", ifc);
            Assert.Contains("view " + view.Id, ifc);
        }
        Assert.Contains("Экспорт готов: " + Path.Combine(folder, "Корпус.ifcZIP"), _console.ToString());

        // With no active document, the press still runs its event, but the event only prints a
        // notice.
        _app.ActiveUIDocument = null;
        Press(new IFCExportCommand());
        Assert.Contains("Нет открытого документа.", _console.ToString());
    }

    [Fact]
    public void BridgeAnswersHeartbeatVersionAndUnknownMessages()
    {
        // A ping gets a pong, and a pong gets no reply, so the two sides never echo each other.
        Assert.Equal("{\"direction\":\"pong\",\"type\":\"heartbeat\"}", _bridge.Handle("{\"type\":\"heartbeat\",\"direction\":\"ping\"}"));
        Assert.Null(_bridge.Handle("{\"type\":\"heartbeat\",\"direction\":\"pong\"}"));

        // The version check arrives as a JSON string that itself holds JSON, and it is still read.
        // The reply reports the bridge, Revit and .NET runtime versions.
        using (var version = JsonDocument.Parse(_bridge.Handle("\"{\\\"type\\\":\\\"version_check\\\"}\"")))
        {
            Assert.Equal("version_check", version.RootElement.GetProperty("type").GetString());
            Assert.Equal(DataExporter.BridgeVersion, version.RootElement.GetProperty("bridge_version").GetString());
            Assert.Equal("2026", version.RootElement.GetProperty("revit_version").GetString());
            Assert.Equal(Environment.Version.ToString(), version.RootElement.GetProperty("dotnet_version").GetString());
        }

        // Text that is not JSON, an unknown message type and a fix request with an unknown command
        // each get an error reply.
        foreach (string refused in new[] { "not json", "{\"type\":\"layout_request\"}", "{\"type\":\"fix_request\",\"commands\":[{\"command\":\"delete_all\"}]}" })
        {
            using var error = JsonDocument.Parse(_bridge.Handle(refused));
            Assert.Equal("error", error.RootElement.GetProperty("type").GetString());
        }
    }

    [Fact]
    public void BridgeRelaysAPageReportWithItsCheckedFieldsOnly()
    {
        int port = BridgeStartTests.FreePort();
        using var backend = new DiagnosticsReceiver(port, _temp.Sub("backend"));
        // A bridge with the receiver's URL and a token; relaying needs no skill storage.
        var bridge = new PanelBridge("2026", "http://127.0.0.1:" + port, "machine", "token", null, null);

        // The metadata carries fields that must not be forwarded, a markup note and a length. The
        // text must end with the allowed fields after the id and the embedded-webview source, and
        // the stored kind gets a ui- prefix.
        Assert.Null(bridge.Handle("{\"type\":\"ui_report\",\"diagnostic_id\":\"d-1\",\"kind\":\"blank-ui\",\"metadata\":{\"ready_state\":\"complete\",\"webview2\":true,\"body_children\":0,\"note\":\"<script>\",\"text_length\":2000000}}"));
        using var row = JsonDocument.Parse(BridgeStartTests.WaitFor(backend, r => r.Body.Contains("d-1")).Body);
        Assert.Equal("ui-blank-ui", row.RootElement.GetProperty("diagnosticKind").GetString());
        Assert.EndsWith("diagnostic_id=d-1 source=embedded-webview ready_state=complete webview2=true body_children=0", row.RootElement.GetProperty("text").GetString());

        // An id containing a space, in a message without a type, is refused with an error.
        using var refused = JsonDocument.Parse(bridge.Handle("{\"diagnostic_id\":\"d 2\",\"kind\":\"blank-ui\"}"));
        Assert.Equal("error", refused.RootElement.GetProperty("type").GetString());
    }

    [Fact]
    public void ConverterPicksTheCommandByItsExactTag()
    {
        var tags = new[] { "set_parameter", "create_shared_parameter", "create_pset", "set_coordinate", "assign_mssk_code" };
        // Each tag becomes a JSON array item with only its command field, so the converter must
        // pick the subclass by that tag alone.
        var read = JsonSerializer.Deserialize<List<FixCommand>>("[" + string.Join(",", tags.Select(t => "{\"command\":\"" + t + "\"}")) + "]");
        Assert.Equal(new[] { typeof(SetParameterCommand), typeof(CreateSharedParameterCommand), typeof(CreatePsetCommand), typeof(SetCoordinateCommand), typeof(AssignMsskCodeCommand) },
            read.Select(c => c.GetType()));

        // A missing tag, a number, or a tag that differs only in case each throw JsonException.
        foreach (string bad in new[] { "{}", "{\"command\":1}", "{\"command\":\"Set_Parameter\"}" })
            Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<FixCommand>(bad));
    }

    [Fact]
    public void OnlyTheBridgesOwnUiFaultsAreSwallowedAndADisposedWebViewIsNamed()
    {
        Exception ours;
        // The catch takes whatever the null call throws, or failing that, the exception thrown
        // right after it. The policy must count it as the bridge's own fault, unlike a
        // never-thrown exception with no stack.
        try { new PanelBridge(null, null, null, null, null, null).Handle(null); throw new InvalidOperationException(); }
        catch (Exception e) { ours = e; }
        Assert.True(OwnFaultPolicy.IsOurs(ours));
        Assert.False(OwnFaultPolicy.IsOurs(new InvalidOperationException("someone else's")));

        // A wrapper around an ObjectDisposedException naming CoreWebView2 is recognized when the
        // second argument is 8 but not when it is 1. It also counts as the bridge's own fault.
        var disposed = new InvalidOperationException("wrapper", new ObjectDisposedException("CoreWebView2"));
        Assert.True(OwnFaultPolicy.NamesOurDisposedWebView(disposed, 8));
        Assert.True(OwnFaultPolicy.IsOurs(disposed));
        Assert.False(OwnFaultPolicy.NamesOurDisposedWebView(disposed, 1));
    }
}
