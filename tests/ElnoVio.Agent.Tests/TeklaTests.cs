/*
 * Checks the Tekla bridge through TeklaShim. Three tests launch it as a separate process and talk
 * to it over ProcessPipeBridge, and each disposes its bridge through await using. The foundation
 * test instead calls TeklaShimCore in the test's own process and inspects the objects it leaves in
 * ModelStore. The pipe tests cover creating, filtering, moving and deleting beams, reading the
 * current selection from a file in the model folder, and error replies that leave the shim
 * running.
 */
using System.Text.Json;
using ElnoVio.Agent.Bridges;
using Microsoft.Extensions.Logging.Abstractions;
using Tekla.Structures.Model;
using TeklaShim;
using Xunit;
using static ElnoVio.Agent.Tests.TestSupport;

namespace ElnoVio.Agent.Tests;

public class TeklaTests
{
    private static async Task<IBridge> StartShim()
    {
        // The shim is started from the test output folder.
        var bridge = new ProcessPipeBridge(
            new BridgeInfo { HostName = "Tekla", Version = "2023", ExecutablePath = Path.Combine(AppContext.BaseDirectory, "TeklaShim.exe") },
            NullLogger<ProcessPipeBridge>.Instance);
        await bridge.StartAsync();
        return bridge;
    }

    [Fact]
    public async Task Launched_TeklaShim_creates_finds_moves_and_deletes_a_beam_over_the_pipe()
    {
        await using var bridge = await StartShim();
        Assert.True(bridge.IsRunning);
        Assert.Contains("InsertFoundation", bridge.SupportedActions);
        // The shim reports exactly twelve actions; adding or removing one changes this count.
        Assert.Equal(12, bridge.SupportedActions.Count);

        var id = (await bridge.ExecuteAsync("CreateBeam", Json("""{"startX":0,"startY":0,"startZ":0,"endX":6000,"endY":0,"endZ":0,"profile":"HEA300"}"""))).GetString()!;
        // A second beam with only endX and profile set gives the HEA filter something to leave
        // out.
        await bridge.ExecuteAsync("CreateBeam", Json("""{"endX":1000,"profile":"IPE200"}"""));

        var found = await bridge.ExecuteAsync("GetElements", Json("""{"profile":"HEA"}"""));
        // Only the HEA300 beam matches the HEA filter; the IPE200 beam is excluded.
        var beam = Assert.Single(found.EnumerateArray());
        Assert.Equal(id, beam.GetProperty("id").GetString());

        // The triple-dollar raw string keeps single braces literal and reads {{{id}}} as the
        // interpolation; a move of 3000 in z takes endZ from 0 to 3000.
        Assert.True((await bridge.ExecuteAsync("MoveElement", Json($$$"""{"id":"{{{id}}}","delta":{"x":0,"y":0,"z":3000}}"""))).GetBoolean());
        found = await bridge.ExecuteAsync("GetElements", Json("""{"profile":"HEA"}"""));
        Assert.Equal(3000, found[0].GetProperty("endZ").GetDouble());

        Assert.True((await bridge.ExecuteAsync("DeleteElement", Json($$"""{"id":"{{id}}"}"""))).GetBoolean());
        // Deleting the same id a second time returns false instead of throwing.
        Assert.False((await bridge.ExecuteAsync("DeleteElement", Json($$"""{"id":"{{id}}"}"""))).GetBoolean());
        Assert.Empty((await bridge.ExecuteAsync("GetElements", Json("""{"profile":"HEA"}"""))).EnumerateArray());

        var info = await bridge.ExecuteAsync("GetModelInfo", Json("{}"));
        Assert.Equal("StandInModel", info.GetProperty("modelName").GetString());
    }

    [Fact]
    public async Task Launched_TeklaShim_reports_the_objects_selected_in_the_running_model()
    {
        await using var bridge = await StartShim();
        var beam = (await bridge.ExecuteAsync("CreateBeam", Json("""{"endX":4000,"profile":"HEA200"}"""))).GetString();
        var plate = (await bridge.ExecuteAsync("CreatePlate", Json("""{"thickness":10,"contour":[{"x":0,"y":0,"z":0},{"x":200,"y":0,"z":0},{"x":200,"y":200,"z":0}]}"""))).GetString();
        // The selection is read from selected.txt in the folder given as modelPath, one id per
        // line.
        var selected = Path.Combine((await bridge.ExecuteAsync("GetModelInfo", Json("{}"))).GetProperty("modelPath").GetString()!, "selected.txt");
        File.WriteAllText(selected, beam + "\n" + plate);
        try
        {
            var elements = await bridge.ExecuteAsync("GetSelectedElements", Json("{}"));
            // Both ids are written, yet GetSelectedElements returns only the beam, while
            // GetSelectedConnection below sorts them into members and plates.
            Assert.Equal(beam, Assert.Single(elements.EnumerateArray()).GetProperty("id").GetString());

            var connection = await bridge.ExecuteAsync("GetSelectedConnection", Json("{}"));
            Assert.Equal(beam, Assert.Single(connection.GetProperty("members").EnumerateArray()).GetProperty("id").GetString());
            Assert.Equal(plate, Assert.Single(connection.GetProperty("plates").EnumerateArray()).GetProperty("id").GetString());
        }
        finally { File.Delete(selected); }
    }

    [Fact]
    public async Task Unknown_action_comes_back_as_an_error_and_the_shim_keeps_serving()
    {
        await using var bridge = await StartShim();

        // An unknown action and a malformed id come back as errors with different codes.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.ExecuteAsync("Explode", Json("{}")));
        Assert.Contains("UNSUPPORTED_ACTION", error.Message);
        var malformed = await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.ExecuteAsync("DeleteElement", Json("""{"id":"not-a-guid"}""")));
        Assert.Contains("EXECUTION_ERROR", malformed.Message);

        // A normal answer after the two errors shows the shim process is still serving.
        Assert.True((await bridge.ExecuteAsync("IsConnected", Json("{}"))).GetProperty("connected").GetBoolean());
    }

    [Fact]
    public void InsertFoundation_places_the_pad_and_plinth_at_the_picked_column_and_adds_the_rebar_sets()
    {
        // Four picked points as x,y,z triples separated by semicolons; the cx of 1200 asserted
        // below lies midway between the first two X values, 1000 and 1400.
        Environment.SetEnvironmentVariable("TEKLA_STUB_PICKED_POINTS", "1000,2000,0;1400,2400,0;0,0,0;400,400,0");
        var payload = new
        {
            lTalpaX = 2000, lTalpaY = 2000, lSocluX = 600, lSocluY = 600, hTalpa = 500, hSoclu = 300,
            dSusX = 12, sSusX = 150, dJosX = 12, sJosX = 150, ciocX = 200, dSusY = 12, sSusY = 150, dJosY = 12, sJosY = 150, ciocY = 200,
            dVert = 16, randuriX = 3, randuriY = 3, dEtrier = 8, sEtrier = 100, lcjSoclu = 300, lcsSoclu = 200, lccSoclu = 100
        };

        var result = JsonDocument.Parse(new TeklaShimCore().Execute("InsertFoundation", JsonSerializer.Serialize(payload))).RootElement;

        Assert.Equal(1200, result.GetProperty("cx").GetDouble());
        var model = new Model();
        var plinth = (Beam)model.SelectModelObject(new Tekla.Structures.Identifier(Guid.Parse(result.GetProperty("sobclGuid").GetString()!)));
        var pad = (Beam)model.SelectModelObject(new Tekla.Structures.Identifier(Guid.Parse(result.GetProperty("talpaGuid").GetString()!)));
        // The plinth profile matches lSocluX by lSocluY and spans hSoclu, 300, down from 0; the
        // pad profile matches lTalpaX by lTalpaY and spans hTalpa, 500, below that, from -300 to
        // -800.
        Assert.Equal(("600x600", -300.0, 0.0), (plinth.Profile.ProfileString, plinth.StartPoint.Z, plinth.EndPoint.Z));
        Assert.Equal(("2000x2000", -800.0, -300.0), (pad.Profile.ProfileString, pad.StartPoint.Z, pad.EndPoint.Z));
        var rebar = ModelStore.Objects.OfType<RebarSet>().ToList();
        // Eleven rebar sets: ten belong to the pad and one, named Etr, to the plinth.
        Assert.Equal(11, rebar.Count);
        Assert.Equal(10, rebar.Count(r => r.FatherPart == pad));
        Assert.Equal("Etr", Assert.Single(rebar, r => r.FatherPart == plinth).RebarProperties.Name);
        // The bottom bars' hooks lie at the bottom of the pad.
        var bottomHooks = ModelStore.Objects.OfType<RebarEndDetailModifier>().Where(h => ((RebarSet)h.Father).RebarProperties.Name is "ArmXJos" or "ArmYJos").ToList();
        Assert.Equal(4, bottomHooks.Count);
        // Every contour point of the four bottom hooks lies at Z = -800, the underside of the pad.
        Assert.All(bottomHooks, h => Assert.All(h.Curve.ContourPoints.Cast<Tekla.Structures.Geometry3d.Point>(), p => Assert.Equal(-800, p.Z)));

        // A rebar set the software refuses (no bottom X diameter) fails the insert, and nothing hangs on it.
        var refused = Assert.Throws<InvalidOperationException>(() => new TeklaShimCore().Execute("InsertFoundation", JsonSerializer.Serialize(payload with { dJosX = 0 })));
        Assert.Contains("ArmXJos", refused.Message);
        // After the failed insert, the father set of every end-detail modifier is still in the
        // store, so no modifier points at a removed set.
        Assert.All(ModelStore.Objects.OfType<RebarEndDetailModifier>(), h => Assert.Contains(h.Father, ModelStore.Objects));
    }
}
