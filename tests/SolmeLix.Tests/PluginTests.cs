using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using StreamDeckHost;
using Xunit;

namespace SolmeLix.Tests
{
    // The built plug-in, started and fed by the host stand-in; each test starts its own plug-in,
    // since the plug-in keeps its state in statics.
    public class PluginTests
    {
        private const string Note = "com.alnolia.midi.note";
        private const string Dial = "com.alnolia.midi.dial";

        private static readonly string PluginPath =
            Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "SolmeLix.exe" : "SolmeLix");

        public PluginTests()
        {
            Environment.SetEnvironmentVariable("MIDI_OUTPUT_PORTS", "Loop A;Loop B");
        }

        /// <summary>
        /// The payload defaults to an empty object. The host adds the "device" field to every event
        /// before sending it.
        /// </summary>
        private static string Event(string ev, string action, string context, object? payload = null) =>
            JsonSerializer.Serialize(new { @event = ev, action, context, payload = payload ?? new { } });

        private static async Task<List<JsonNode>> RunAsync(Host host, params string[] events)
        {
            var output = new StringWriter();
            // The host's RunAsync waits for the plug-in to exit, so the output is complete when it
            // returns.
            await host.RunAsync(PluginPath, new StringReader(string.Join("\n", events)), output);
            // Entries are trimmed, so a stray '\r' does not reach JsonNode.Parse. Every printed
            // line must be JSON.
            return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => JsonNode.Parse(line)!).ToList();
        }

        /// <summary>
        /// On failure, the message shows the actual reply as JSON.
        /// </summary>
        private static void AssertReply(string expectedJson, JsonNode reply) =>
            Assert.True(JsonNode.DeepEquals(JsonNode.Parse(expectedJson), reply), reply.ToJsonString());

        /// <summary>
        /// The refusal the plug-in sends its property inspector: unauthorized, with empty settings.
        /// </summary>
        private static string Refused(string action, string context) =>
            JsonSerializer.Serialize(new { action, @event = "sendToPropertyInspector", context, payload = new { hardwareAuthorized = false, unauthorized = true, settings = new { } } });

        [Fact]
        public async Task RegistersWithTheGivenEventAndUuid()
        {
            // With no events, the registration is the only reply, and it carries the register
            // event and UUID the host passed.
            var replies = await RunAsync(new Host { PluginUuid = "PLUGIN-1", RegisterEvent = "registerPlugin" });

            AssertReply("""{"event":"registerPlugin","uuid":"PLUGIN-1"}""", Assert.Single(replies));
        }

        [Fact]
        public async Task StartWithoutPluginUuidExitsWithoutConnecting()
        {
            var output = new StringWriter();
            // An empty UUID makes the host leave out -pluginUUID. The plug-in then exits with code
            // 0 before connecting, and the host reports that and returns 1.
            int code = await new Host { PluginUuid = "" }.RunAsync(PluginPath, new StringReader(""), output);

            Assert.Equal(1, code);
            Assert.Equal("host: the plug-in exited with code 0 without connecting", output.ToString().Trim());
        }

        [Fact]
        public async Task HardwareCheckRefusesTheHostDevice()
        {
            var replies = await RunAsync(new Host(),
                Event("keyDown", Note, "key-1"),
                Event("dialRotate", Dial, "dial-1", new { ticks = 1 }),
                Event("dialDown", Dial, "dial-1"),
                Event("sendToPlugin", Note, "key-1", new { settings = new { note = 62 } }));

            // 9 = 1 registration + 4 events × 2 replies (a showAlert, then a refusal).
            Assert.Equal(9, replies.Count);
            var expected = new[] { (Note, "key-1"), (Dial, "dial-1"), (Dial, "dial-1"), (Note, "key-1") };
            for (int i = 0; i < expected.Length; i++)
            {
                var (action, context) = expected[i];
                // For event i the replies sit at 1 + 2i and 2 + 2i; for example, the dialDown (i =
                // 2) gives replies 5 and 6. With $$, single braces stay literal JSON and
                // {{context}} is filled in.
                AssertReply($$"""{"event":"showAlert","context":"{{context}}"}""", replies[1 + 2 * i]);
                AssertReply(Refused(action, context), replies[2 + 2 * i]);
            }
        }

        [Fact]
        public async Task ToggleKeyAppearsWithItsSavedStateAndImage()
        {
            var replies = await RunAsync(new Host(),
                Event("willAppear", Note, "on", new { settings = new { isToggle = true, toggleIsOn = true, toggleOnImage = "data:image/png;base64,AAAA" } }),
                Event("willAppear", Note, "off", new { settings = new { isToggle = true, toggleIsOn = false, toggleOnImage = "data:image/png;base64,AAAA" } }));

            // 7 = 1 registration + 2 keys × 3 replies (setState, setImage, refusal).
            Assert.Equal(7, replies.Count);
            AssertReply("""{"event":"setState","context":"on","payload":{"state":1}}""", replies[1]);
            AssertReply("""{"event":"setImage","context":"on","payload":{"image":"data:image/png;base64,AAAA","target":0}}""", replies[2]);
            AssertReply(Refused(Note, "on"), replies[3]);
            AssertReply("""{"event":"setState","context":"off","payload":{"state":0}}""", replies[4]);
            // With toggleIsOn false the image is null, even though toggleOnImage is set.
            AssertReply("""{"event":"setImage","context":"off","payload":{"image":null,"target":0}}""", replies[5]);
            AssertReply(Refused(Note, "off"), replies[6]);
        }

        [Fact]
        public async Task InspectorGetsThePortsAndTheSettingsAsParsed()
        {
            var replies = await RunAsync(new Host(),
                Event("didReceiveSettings", Note, "key-1", new { settings = new { midiPortName = "Loop B", note = 64, channel = 3, velocity = 90, offVelocityEnabled = true, offVelocity = 20, isToggle = "yes" } }),
                Event("didReceiveSettings", Dial, "dial-1", new { settings = new { midiPortName = "Loop A", useCcMode = false, ccNumber = 11, step = 5, minValue = 10, maxValue = 100, pressEnabled = true } }),
                Event("didReceiveSettings", Note, "key-1", new { settings = new { } }),
                Event("didReceiveSettings", Dial, "dial-1", new { settings = new { } }),
                Event("propertyInspectorDidAppear", Note, "key-1"),
                Event("propertyInspectorDidAppear", Dial, "dial-1"));

            // didReceiveSettings gets no reply, so only the registration and the two
            // propertyInspectorDidAppear replies are printed.
            Assert.Equal(3, replies.Count);
            // $$$ is needed because the JSON ends in "}}", which a $$ string would read as closing
            // an interpolation. The later empty settings leave the first event's values in place.
            // The string "yes" for isToggle comes back as false, and fields not sent take defaults
            // ("" and false).
            AssertReply($$$"""
                {"action":"{{{Note}}}","event":"sendToPropertyInspector","context":"key-1","payload":{"ports":["Loop A","Loop B"],
                 "settings":{"midiPortName":"Loop B","note":64,"channel":3,"velocity":90,"offVelocityEnabled":true,"offVelocity":20,"isToggle":false,"toggleOnImage":"","toggleIsOn":false},
                 "hardwareAuthorized":false,"unauthorized":true}}
                """, replies[1]);
            var dial = replies[2]["payload"]!;
            Assert.Equal("""["Loop A","Loop B"]""", dial["ports"]!.ToJsonString());
            // Fields not sent take their defaults, for example ccChannel 1, cwNote 60, ccwNote 61
            // and pressOffVelocity 64.
            AssertReply("""
                {"useCcMode":false,"ccNumber":11,"ccChannel":1,"step":5,"minValue":10,"maxValue":100,"ccAccelEnabled":false,
                 "cwNote":60,"cwVelocity":110,"cwChannel":1,"ccwNote":61,"ccwVelocity":110,"ccwChannel":1,"notesChannel":1,
                 "pressEnabled":true,"pressToggle":false,"pressNote":60,"pressVelocity":110,"pressOffVelocityEnabled":false,"pressOffVelocity":64,
                 "midiPortName":"Loop A"}
                """, dial["settings"]!);
        }

        [Fact]
        public async Task DeviceDisconnectAndConnectChangeTheDeviceList()
        {
            var host = new Host();
            // None of these events names a device, so each one acts on the device ID the host
            // adds.
            await RunAsync(host,
                """{"event":"deviceDidDisconnect"}""",
                """{"event":"deviceDidConnect","deviceInfo":{"name":"Deck","type":7,"size":{"columns":4,"rows":2}}}""",
                """{"event":"deviceDidDisconnect"}""");

            // The log file is read from the test output folder after the plug-in has exited.
            var log = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "alnolia_midi_log.txt"));
            Assert.Contains(log, line => line.EndsWith($"deviceDidConnect → id={host.DeviceId}"));
            // Both disconnects are logged, including the first one, which comes before any
            // connect.
            Assert.Equal(2, log.Count(line => line.EndsWith($"deviceDidDisconnect → id={host.DeviceId}")));
            // TakeLast(3) takes only the last three recompute lines, so earlier lines in the file
            // do not matter. Each line is cut from "connected=" to its end, which includes the
            // closing ")". The device list goes empty, then holds the host's device, then is empty
            // again.
            Assert.Equal(new[] { "connected=[])", $"connected=[{host.DeviceId}])", "connected=[])" },
                log.Where(line => line.Contains("recompute(global) → False")).TakeLast(3).Select(line => line[line.IndexOf("connected=")..]));
        }
    }
}
