/*
 * Runs a plugin process that connects to a local WebSocket host, registers with the UUID and event
 * name given on the command line, and turns host events into MIDI output. Main parses the
 * arguments and the -info JSON, connects, sends the registration message and then stays in
 * ReceiveLoop, which rebuilds each message and hands it to HandleMessage. HandleMessage records
 * the device reported for each context and drops key and dial input whose device is not in
 * AuthorizedDeviceIds. It then dispatches by event name to handlers that share per-context
 * dictionaries of settings, toggle state and CC state. Key and dial handlers get a port by name
 * from MidiOutput and send notes or CC values, while propertyInspectorDidAppear returns settings,
 * the port list and an authorization flag to the inspector.
 */
using Melanchall.DryWetMidi.Core;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace SolmeLix
{
    // ===================== PROGRAM =====================

    internal class Program
    {
        /// <summary>
        /// The one socket shared by Main, ReceiveLoop and SendAsync. It stays null until Main has
        /// valid arguments, and both ReceiveLoop and SendAsync check it before use.
        /// </summary>
        private static ClientWebSocket? _webSocket;

        /// <summary>
        /// Filled by ParseArgs. ParseArgs returns false unless the port is non-zero and this UUID
        /// and the register event are both non-empty, so Main never connects with blank values.
        /// </summary>
        private static string _pluginUUID = "";
        private static string _registerEvent = "";
        private static int _port;
        /// <summary>
        /// Raw JSON from the -info argument. Only its "devices" array is read, through
        /// ParseInfoDevices.
        /// </summary>
        private static string _infoJson = "";

        // Diccionario de settings, indexado por context (no por UUID de acción)
        private static readonly Dictionary<string, KeySettings> _keySettings = new();
        /// <summary>
        /// Dial settings keyed by context. Handlers add default entries on demand, and
        /// BroadcastHardwareAuthorizedToInspectors walks the keys of this dictionary and of
        /// _keySettings, so every context that has an entry gets inspector updates.
        /// </summary>
        private static readonly Dictionary<string, DialSettings> _dialSettings = new();

        // Estado toggle por context
        private static readonly Dictionary<string, bool> _keyToggleState = new();
        /// <summary>
        /// Press toggle state for dials, kept apart from key toggles. It lives only in memory:
        /// unlike key toggles, HandleDialDown never writes it back through setSettings, so it
        /// starts as off for any context not yet pressed.
        /// </summary>
        private static readonly Dictionary<string, bool> _dialPressToggleState = new();

        // Estado CC por context (dials)
        private static readonly Dictionary<string, DialCcState> _dialCcState = new();

        // ============ AUTH (multipunto) ============
        // El plugin corre una sola vez, pero atiende eventos de varios AKs (contexts),
        // cada uno puede estar en un device distinto.

        // Lista de device_ids autorizados.
        private static readonly HashSet<string> AuthorizedDeviceIds = new(StringComparer.OrdinalIgnoreCase)
        {
            "2ed8d9252e3307cddb0bf8fb628422cb", "b373afce50a547acd9fc83f88548f06a",
            "0ebdb9f51efc2319fa9048f7e7cccd67", "9186e4a727092db8644149b1cca8af08",
            "b5b3ee809c0ef89427703c7180933e7a", "4e9f9efeb68434a6be8df4f7973c0c95",
            "693c9c005bca5dd4f9d9941eb72f1802", "113609f348083605147daf08835e4e71",
            "fc76582011e6f11fb2203a71acd75c22", "f7e3f4f673353c688054721f6b3ff579",
            "f438fed173750cb57d577647e6bfa2bf", "123efcea0571cc1db1fd5bd249f5af13",
            "f4f8146c32c4bd28862441c483190629", "693076211f0f634315c6eb5bb6afa540",
            "d5745b0df52a8b8fe48299ea73bd1109", "5100cdaca1e28d2bf5ff6b2182c85963",
            "ea013875645b485835eceec2574168c4", "f767ab0d32b7c7035b5ed88b6d68503d",
            "7999b112a7ba250eb4ba0ffa640c8ddd", "5eabb5c12856390a7d62694f3528e1d9",
            "9e2742dd130b25c8bbc2d77fcdbe2a2b", "e75c962a38c6d87c864aa579cd7f1b11",
            "e6f398364cb9e614598e90734048e1d4", "fb70138863d9800956f061f5fa6493a1",
            "dcd4f7e73e20d62074e35228e50b593c", "347354444fe778e7d5cdba66232fafc9",
            "fc602a1f6c99d3402aa690c2ee457839", "f91f99d9a9040507a3a95fa2cf300a5f",
            "3955ad9f9944d0cc11d28b50eb2d396a", "41b9e1afadac37812d5acd7d29335711", 
            "e49ca7ae321c3c86a80b0c46b11d19a6"
        };

        // IDs actualmente conectados (los que StreamDeck reporta en deviceDidConnect).
        private static readonly HashSet<string> _connectedDeviceIds = new(StringComparer.OrdinalIgnoreCase);

        // Estado GLOBAL solo para pintar el Inspector (no debe gobernar la ejecución).
        private static bool _hardwareAuthorized = false;

        // Device por context (se actualiza en cada evento)
        private static readonly Dictionary<string, string> _contextDeviceId =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the top-level "device" string of the event, trims it and looks it up in
        /// AuthorizedDeviceIds, whose comparer ignores case. A missing field, a non-string value,
        /// or a blank id all give false.
        /// </summary>
        private static bool IsAuthorizedDeviceForEvent(string ev, JsonElement root)
        {
            // Para TODOS los eventos validamos el device del evento.
            if (root.TryGetProperty("device", out JsonElement d) && d.ValueKind == JsonValueKind.String)
            {
                var dev = d.GetString() ?? "";
                // A blank or whitespace-only id is rejected before the lookup, so it can never
                // match an entry.
                if (string.IsNullOrWhiteSpace(dev)) return false;
                // Trimming means an id sent with surrounding spaces still matches. Case does not
                // matter because the set was built with OrdinalIgnoreCase.
                return AuthorizedDeviceIds.Contains(dev.Trim());
            }

            // An event without a device field counts as unauthorized, so every key and dial event
            // must carry the device to produce MIDI.
            return false; // si el evento no manda device, lo tratamos como no autorizado
        }

        // Autorización para hardware (eventos sin payload.device, como PI):
        // usa el device que recordamos para este context.
        private static bool IsAuthorizedForContext(string context)
        {
            // Uses the device that HandleMessage last stored for this context. A context whose
            // events never carried a device is unauthorized. This check gates sendToPlugin and
            // sets the hardwareAuthorized flag sent to inspectors.
            return _contextDeviceId.TryGetValue(context, out var dev)
                && !string.IsNullOrWhiteSpace(dev)
                && AuthorizedDeviceIds.Contains(dev.Trim());
        }

        // ===================== MAIN =====================

        private static async Task Main(string[] args)
        {
            // Logging starts before argument parsing so that a failed ParseArgs still leaves a
            // trace in the log file.
            Logger.Init("alnolia_midi_log.txt");
            Logger.Info("========== AlnoLia-MIDI plugin started ==========");
            Logger.Info("Args: " + string.Join(" ", args));

            // Without a port, UUID and register event there is nothing to connect to, so the
            // process ends before any socket is created.
            if (!ParseArgs(args))
            {
                Logger.Error("ParseArgs failed. Closing.");
                return;
            }


            // Startup: del -info solo nos interesa la LISTA global de devices conectados.
            if (!string.IsNullOrEmpty(_infoJson))
            {
                // ParseInfoDevices clears the connected set before filling it, so parsing the same
                // JSON again leaves the same set.
                ParseInfoDevices(_infoJson);
                // The recomputed flag only decides whether connect and disconnect events trigger
                // an inspector broadcast. Per-event blocking reads the device of each event, not
                // this flag.
                RecomputeHardwareAuthorization();   // actualiza _hardwareAuthorized GLOBAL (solo Inspector)
            }
            else
            {
                _hardwareAuthorized = false;
            }

            // Logs the startup state after all argument handling, so the values shown are the ones
            // the rest of the run begins with.
            Logger.Info($"Startup hardwareAuthorized(global)={_hardwareAuthorized}");
            Logger.Info($"Parsed args → port={_port}, pluginUUID={_pluginUUID}, registerEvent={_registerEvent}");
            Logger.Info($"AlnoLia auth → authorizedIdsCount={AuthorizedDeviceIds.Count}");
            if (_connectedDeviceIds.Count > 0)
                Logger.Info("AlnoLia auth → connectedDeviceIds=[" + string.Join(", ", _connectedDeviceIds) + "]");


            // The socket is created only after the arguments passed validation, so SendAsync and
            // ReceiveLoop see null until this point.
            _webSocket = new ClientWebSocket();
            try
            {
                var uri = new Uri($"ws://127.0.0.1:{_port}/");
                Logger.Info($"Connecting WebSocket to {uri}");
                await _webSocket.ConnectAsync(uri, CancellationToken.None);
                Logger.Info("WebSocket connected OK.");

                // The property is written @event because event is a C# keyword. It serializes as
                // {"event":"<registerEvent>","uuid":"<pluginUUID>"}.
                var registerEvent = new
                {
                    @event = _registerEvent,
                    uuid = _pluginUUID
                };
                string registerJson = JsonSerializer.Serialize(registerEvent);
                // Registration is sent before the receive loop starts, so it is the first message
                // this plugin puts on the socket.
                await SendAsync(registerJson);
                Logger.Info("Registration event sent.");

                // Returns when the host sends a close frame, when the socket leaves the Open
                // state, or after the first exception in a receive.
                await ReceiveLoop();
                // Reached only after ReceiveLoop returns. If connecting or registering throws,
                // control goes to the catch below instead.
                MidiOutput.CloseAll();
            }
            catch (Exception ex)
            {
                // Any failure in connect, registration or the loop ends up here. After logging it,
                // Main returns and the process ends.
                Logger.Error("Main exception: " + ex);
            }
        }

        /// <summary>
        /// Reads flag/value pairs in any order and skips tokens it does not know. A flag given as
        /// the last argument has no value, so it is ignored. For example, "-port 12345 -pluginUUID
        /// X -registerEvent R" sets all three required fields, and ParseArgs returns true.
        /// </summary>
        private static bool ParseArgs(string[] args)
        {
            try
            {
                string? infoCaptured = null;

                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "-port":
                            // A non-numeric port leaves _port at 0, which makes the final check
                            // fail.
                            if (i + 1 < args.Length && int.TryParse(args[i + 1], out int p)) _port = p;
                            break;
                        case "-pluginUUID":
                            if (i + 1 < args.Length) _pluginUUID = args[i + 1];
                            break;
                        case "-registerEvent":
                            if (i + 1 < args.Length) _registerEvent = args[i + 1];
                            break;
                        // The info JSON goes into _infoJson, which Main reads, and into the local
                        // copy, which is parsed right below.
                        case "-info":
                            if (i + 1 < args.Length)
                            {
                                _infoJson = args[i + 1];
                                infoCaptured = _infoJson;
                            }
                            break;
                    }
                }

                // Si vino el info, parsear los devices conectados al inicio
                if (!string.IsNullOrEmpty(infoCaptured))
                {
                    // This inner try keeps a malformed info JSON from failing ParseArgs. The
                    // result still depends only on port, UUID and register event.
                    try
                    {
                        Logger.Info($"Info param length: {infoCaptured.Length}");
                        ParseInfoDevices(infoCaptured);                    // global: lista de dispositivos conectados
                        RecomputeHardwareAuthorization();                  // global: solo para pintar el Inspector (OJO: no gobierna ejecución)
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("ParseArgs -info exception: " + ex);
                        // When the info JSON cannot be parsed, the global flag falls back to
                        // false.
                        _hardwareAuthorized = false;
                    }
                }
                else
                {
                    _hardwareAuthorized = false;
                }

                // For example, "-port 0" or a missing -registerEvent returns false here, and Main
                // exits.
                return _port != 0 && !string.IsNullOrEmpty(_pluginUUID) && !string.IsNullOrEmpty(_registerEvent);
            }
            catch (Exception ex)
            {
                // Any unexpected exception in the loop counts as a parse failure.
                Logger.Error("ParseArgs exception: " + ex);
                return false;
            }
        }


        /// <summary>
        /// Replaces the connected set instead of merging into it, because it clears first. It
        /// expects {"devices":[{"id":"..."}, ...]}. Entries that are not objects, ids that are
        /// missing, not strings or blank are all skipped. JsonDocument.Parse throws on malformed
        /// JSON, and the set is already empty when that happens.
        /// </summary>
        private static void ParseInfoDevices(string infoJson)
        {
            _connectedDeviceIds.Clear();

            using var doc = JsonDocument.Parse(infoJson);
            var root = doc.RootElement;

            if (root.TryGetProperty("devices", out var devices) && devices.ValueKind == JsonValueKind.Array)
            {
                foreach (var devEl in devices.EnumerateArray())
                {
                    if (devEl.ValueKind != JsonValueKind.Object) continue;

                    // id del device
                    if (devEl.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                    {
                        var deviceId = idEl.GetString();
                        if (!string.IsNullOrWhiteSpace(deviceId))
                            _connectedDeviceIds.Add(deviceId.Trim());
                    }
                }
            }

            Logger.Info($"ParseInfoDevices → found {_connectedDeviceIds.Count} device ids");
        }

        /// <summary>
        /// With an empty allow list the flag is always true. Otherwise it is true when at least one
        /// connected id is listed. For example, connected {A, B} with only B listed gives true.
        /// </summary>
        private static void RecomputeHardwareAuthorization()
        {
            // DEV MODE: si no hay lista embebida, permite SIEMPRE (global).
            if (AuthorizedDeviceIds.Count == 0)
            {
                _hardwareAuthorized = true;
                Logger.Info("AlnoLia auth → AuthorizedDeviceIds empty → allow all (DEV MODE).");
                return;
            }

            // Any() stops at the first match, and the lookup ignores case because of the set's
            // comparer.
            _hardwareAuthorized =
                _connectedDeviceIds.Any(id => AuthorizedDeviceIds.Contains(id));

            Logger.Info($"AlnoLia auth → recompute(global) → {_hardwareAuthorized} (connected=[{string.Join(", ", _connectedDeviceIds)}])");
        }

        /// <summary>
        /// Reuses one 8 KB buffer but starts a fresh MemoryStream for each message, so a message
        /// larger than 8192 bytes arrives in several reads and is put back together before
        /// decoding.
        /// </summary>
        private static async Task ReceiveLoop()
        {
            if (_webSocket == null) return;

            var buffer = new byte[8192];

            while (_webSocket.State == WebSocketState.Open)
            {
                try
                {
                    // A new stream per message keeps bytes of one message from leaking into the
                    // next.
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult result;

                    do
                    {
                        // Each read fills the shared buffer. result.Count says how much of it
                        // belongs to this fragment.
                        result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            Logger.Info("WebSocket close requested by host.");
                            // Answers the host's close with a normal closure and leaves the loop,
                            // which lets Main go on to CloseAll.
                            await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                            return;
                        }

                        // Only result.Count bytes are copied, because the rest of the buffer may
                        // still hold bytes from an earlier read.
                        ms.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);

                    // Decoding happens only after the whole message is in, so a multi-byte UTF-8
                    // character split across fragments is still read correctly.
                    var json = Encoding.UTF8.GetString(ms.ToArray());
                    // HandleMessage catches its own exceptions, so a bad message is logged and the
                    // loop goes on to the next one.
                    HandleMessage(json);
                }
                catch (Exception ex)
                {
                    Logger.Error("ReceiveLoop exception: " + ex);
                    // A receive failure ends the loop instead of retrying, so the plugin stops
                    // listening after the first socket error.
                    break;
                }
            }
        }

        /// <summary>
        /// Drops the message and logs an error when the socket is missing or not open, so callers
        /// never get an exception for a closed socket. Each JSON string is sent as one complete
        /// text frame and logged after the send.
        /// </summary>
        private static async Task SendAsync(string json)
        {
            if (_webSocket == null || _webSocket.State != WebSocketState.Open)
            {
                Logger.Error("SendAsync: WebSocket is not open.");
                return;
            }

            var bytes = Encoding.UTF8.GetBytes(json);
            await _webSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            Logger.Info(">>> " + json);
        }

        // ---------- Helpers SERVER → HOST ----------

        private static Task SendSetStateAsync(string context, int state)
        {
            // Serializes as {"event":"setState","context":"<ctx>","payload":{"state":1}}. The
            // toggle handlers use 1 for on and 0 for off.
            var msg = new { @event = "setState", context = context, payload = new { state = state } };
            string json = JsonSerializer.Serialize(msg);
            return SendAsync(json);
        }

        /// <summary>
        /// Target 0 is always sent. A null image serializes as "image":null, and the toggle
        /// handlers pass null for the off state.
        /// </summary>
        private static Task SendSetImageAsync(string context, string? image)
        {
            var payload = new { image = image, target = 0 };
            var msg = new
            {
                @event = "setImage",
                context = context,
                payload = payload
            };
            string json = JsonSerializer.Serialize(msg);
            return SendAsync(json);
        }

        // Notifica a StreamDeck que el último evento falló/fue bloqueado (mostrar signo "!")
        private static Task SendShowAlertAsync(string context)
        {
            // Carries only the event and context. It is sent when input or a settings change is
            // blocked for a device.
            var msg = new { @event = "showAlert", context = context };
            string json = JsonSerializer.Serialize(msg);
            return SendAsync(json);
        }

        /// <summary>
        /// The object is serialized as-is as the payload. HandleKeyDown passes a full key settings
        /// object that includes toggleIsOn, so the stored settings carry the toggle state back in
        /// later willAppear and didReceiveSettings events.
        /// </summary>
        private static Task SendSetSettingsAsync(string context, object settingsObj)
        {
            var msg = new
            {
                @event = "setSettings",
                context = context,
                payload = settingsObj
            };
            string json = JsonSerializer.Serialize(msg);
            return SendAsync(json);
        }

        // ===================== DISPATCH PRINCIPAL =====================

        private static void HandleMessage(string json)
        {
            // The raw text is logged before parsing, so messages that fail to parse still show up
            // in the log.
            Logger.Info("<<< " + json);

            try
            {
                // The document is disposed when this method returns. Handlers that receive root
                // must read it before their first await, as the device handlers do.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Messages without an "event" property are ignored.
                if (!root.TryGetProperty("event", out var eventProp)) return;
                string ev = eventProp.GetString() ?? "";

                // En TODOS los eventos trae action + context. Si el StreamDeck manda device en el root,
                // lo recordamos por context.
                string action = (root.TryGetProperty("action", out var actionEl) ? actionEl.GetString() : "") ?? "";
                // A missing action or context becomes "", so handlers get empty strings and never
                // null.
                string context = (root.TryGetProperty("context", out var ctxEl) ? ctxEl.GetString() : "") ?? "";

                // Recordar device por context si viene explícito (esto actualiza el diccionario y se queda en memoria)
                if (!string.IsNullOrWhiteSpace(context) &&
                    root.TryGetProperty("device", out var devEl) &&
                    devEl.ValueKind == JsonValueKind.String)
                {
                    // The most recent device for a context replaces any earlier one. Entries are
                    // never removed, even on deviceDidDisconnect, so IsAuthorizedForContext keeps
                    // using the last known device.
                    var dev = devEl.GetString() ?? "";
                    if (!string.IsNullOrWhiteSpace(dev))
                        _contextDeviceId[context] = dev.Trim();
                }

                // Validación de hardware: si el device del evento NO está autorizado → bloqueamos y avisamos.
                if ((ev == "keyDown" || ev == "keyUp" || ev == "dialRotate" || ev == "dialDown" || ev == "dialUp") &&
                    !IsAuthorizedDeviceForEvent(ev, root))
                {
                    // A blocked event shows an alert on the key and returns before the switch, so
                    // no handler runs and no MIDI is sent.
                    Logger.Info($"Blocked event '{ev}' ctx={context} → unauthorized device");
                    SendShowAlertAsync(context);
                    // The device was just stored for this context, so the flag sent to the
                    // inspector normally agrees with the block. When the event had no device, the
                    // flag reflects whatever device was remembered earlier.
                    SendHardwareAuthorizedOnlyToInspector(action, context);
                    return;
                }




                // Any event name not listed here is ignored.
                switch (ev)
                {
                    case "willAppear":
                        // Settings are loaded first, so the authorization flag goes out for a
                        // context that already has an entry in the settings dictionaries.
                        HandleWillAppear(action, context, root);
                        SendHardwareAuthorizedOnlyToInspector(action, context);
                        break;

                    case "didReceiveSettings":
                        // Not gated by device, because settings are stored whatever the hardware
                        // is. Only playing MIDI and sendToPlugin are gated.
                        HandleDidReceiveSettings(action, context, root);
                        break;

                    case "propertyInspectorDidAppear":
                        // Answers with settings, ports and the per-context flag. An unauthorized
                        // context still gets its settings, marked with unauthorized = true.
                        HandlePropertyInspectorDidAppear(action, context);
                        break;

                    case "keyDown":
                        HandleKeyDown(action, context, root);
                        break;

                    case "keyUp":
                        HandleKeyUp(action, context, root);
                        break;

                    case "dialRotate":
                        HandleDialRotate(action, context, root);
                        break;

                    case "dialDown":
                        HandleDialDown(action, context, root);
                        break;

                    case "dialUp":
                        HandleDialUp(action, context, root);
                        break;

                    // El Property Inspector manda el cambio de settings aquí
                    case "sendToPlugin":
                        // This handler does its own authorization through the device remembered
                        // for the context, since this branch is not covered by the input check
                        // above.
                        HandleSendToPlugin(action, context, root);
                        break;

                    case "deviceDidConnect":
                        // Connect and disconnect events keep the connected-device set up to date
                        // for RecomputeHardwareAuthorization.
                        HandleDeviceDidConnect(root);
                        break;

                    case "deviceDidDisconnect":
                        HandleDeviceDidDisconnect(root);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Covers parse errors and exceptions from the synchronous handlers. Errors inside
                // the async void handlers are caught by their own try blocks.
                Logger.Error("HandleMessage exception: " + ex);
            }

        }

        // ---------- Device connect/disconnect (para recalcular estado) ----------

        private static async void HandleDeviceDidConnect(JsonElement root)
        {
            try
            {
                // Without a device field there is nothing to add, and the connected set stays as
                // it was.
                if (!root.TryGetProperty("device", out var idEl)) return;

                if (idEl.ValueKind == JsonValueKind.String)
                {
                    var deviceId = idEl.GetString() ?? "";
                    if (!string.IsNullOrWhiteSpace(deviceId))
                    {
                        // The set ignores duplicates and case, so a repeated connect for the same
                        // id changes nothing.
                        _connectedDeviceIds.Add(deviceId.Trim());
                        Logger.Info($"deviceDidConnect → id={deviceId}");

                        // The previous value is saved so that inspectors are only updated when the
                        // global flag actually flips. For example, the first listed device
                        // connecting while no listed device was present turns false into true and
                        // triggers a broadcast.
                        var previous = _hardwareAuthorized;
                        RecomputeHardwareAuthorization();
                        if (previous != _hardwareAuthorized)
                            await BroadcastHardwareAuthorizedToInspectors();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("HandleDeviceDidConnect exception: " + ex);
            }
        }

        private static async void HandleDeviceDidDisconnect(JsonElement root)
        {
            try
            {
                // Same guard as on connect: no device field means nothing to remove.
                if (!root.TryGetProperty("device", out var idEl)) return;

                if (idEl.ValueKind == JsonValueKind.String)
                {
                    var deviceId = idEl.GetString() ?? "";
                    if (!string.IsNullOrWhiteSpace(deviceId))
                    {
                        // Removal uses the trimmed id, matching how ids were added. The flag can
                        // drop to false when the last listed device leaves.
                        _connectedDeviceIds.Remove(deviceId.Trim());
                        Logger.Info($"deviceDidDisconnect → id={deviceId}");

                        var previous = _hardwareAuthorized;
                        RecomputeHardwareAuthorization();
                        if (previous != _hardwareAuthorized)
                            await BroadcastHardwareAuthorizedToInspectors();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("HandleDeviceDidDisconnect exception: " + ex);
            }
        }

        // Manda el hardwareAuthorized actual a todos los inspectors ya presentados
        private static async Task BroadcastHardwareAuthorizedToInspectors()
        {
            // Sends one message per context, awaited one after another. Each message uses the
            // fixed action id that belongs to its dictionary. Contexts in _keySettings are sent as
            // note actions and contexts in _dialSettings as dial actions.
            try
            {
                // keys
                foreach (var ctx in _keySettings.Keys)
                {
                    await SendHardwareAuthorizedOnlyToInspector("com.alnolia.midi.note", ctx);
                }

                // dials
                foreach (var ctx in _dialSettings.Keys)
                {
                    await SendHardwareAuthorizedOnlyToInspector("com.alnolia.midi.dial", ctx);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("BroadcastHardwareAuthorizedToInspectors exception: " + ex);
            }
        }

        // Helper para mandar SOLO el estado de autorización al inspector (sin tocar ports/settings)
        private static Task SendHardwareAuthorizedOnlyToInspector(string action, string context)
        {
            // Aquí no se trata sólo del delegated `hardwareAuthorized`, sino del estado REAL
            // según cada context concreto: si ese context pertenece a un device no autorizado,
            // el Inspector debe verse también gris/denegado.
            bool authorizedForInspector = IsAuthorizedForContext(context);

            // Both flags carry the same fact with opposite signs. The settings object is empty, so
            // the inspector receives only the authorization state, for example
            // {"hardwareAuthorized":false,"unauthorized":true,"settings":{}}.
            var msg = new
            {
                action = action,
                @event = "sendToPropertyInspector",
                context = context,
                payload = new
                {
                    hardwareAuthorized = authorizedForInspector,
                    unauthorized = !authorizedForInspector,
                    // no incluimos ports aquí, el PI ya conoce los ports
                    settings = new { }
                }
            };

            string json = JsonSerializer.Serialize(msg);
            return SendAsync(json);
        }


        // ---------- WILL APPEAR ----------

        private static void HandleWillAppear(string action, string context, JsonElement root)
        {
            try
            {
                // Without a payload nothing is loaded, and the context gets no settings entry from
                // this event.
                if (!root.TryGetProperty("payload", out var payloadEl))
                    return;

                if (action == "com.alnolia.midi.note")
                {
                    KeySettings keySettings;
                    // Settings are taken from the payload only when they form a non-empty object.
                    // Otherwise the last known settings for the context are kept, and new defaults
                    // are used when there are none.
                    if (payloadEl.TryGetProperty("settings", out var settingsEl) &&
                        IsNonEmptyObject(settingsEl))
                    {
                        keySettings = ParseKeySettings(settingsEl);
                    }
                    else
                    {
                        // mantener los últimos settings conocidos por este botón
                        if (_keySettings.TryGetValue(context, out var existing))
                            keySettings = existing;
                        else
                            keySettings = new KeySettings(); // defaults
                    }

                    // Stored before any state is sent, so handlers that run later find this
                    // context's settings.
                    _keySettings[context] = keySettings;

                    Logger.Info($"willAppear (Key) ctx={context}, note={keySettings.Note}, ch={keySettings.Channel}, vel={keySettings.Velocity}, toggle={keySettings.IsToggle}, img='{keySettings.ToggleOnImage}', port='{keySettings.MidiPortName}'");

                    // Aplicar state/imagen guardados
                    if (keySettings.IsToggle)
                    {
                        // Inicializa el estado en memoria SOLO si hay un valor guardado.
                        if (keySettings.ToggleIsOnSet)
                            _keyToggleState[context] = keySettings.ToggleIsOn;

                        // The memory state wins. If neither saved settings nor an earlier press
                        // set it, the key comes up off.
                        bool on = _keyToggleState.TryGetValue(context, out var isOn) && isOn;

                        // Sent every time a toggle key appears, so the displayed state follows the
                        // stored toggle state.
                        SendSetStateAsync(context, on ? 1 : 0);

                        // An image message is sent only when a toggle image is configured: the
                        // image when on, and null when off.
                        if (on && !string.IsNullOrEmpty(keySettings.ToggleOnImage))
                            SendSetImageAsync(context, keySettings.ToggleOnImage);
                        else if (!on && !string.IsNullOrEmpty(keySettings.ToggleOnImage))
                            SendSetImageAsync(context, null);
                    }
                }
                else if (action == "com.alnolia.midi.dial")
                {
                    // The dial path uses the same rule as the key path: non-empty payload
                    // settings, then the last known settings, then defaults.
                    DialSettings dialSettings;
                    if (payloadEl.TryGetProperty("settings", out var settingsEl2) &&
                        IsNonEmptyObject(settingsEl2))
                    {
                        dialSettings = ParseDialSettings(settingsEl2);
                    }
                    else
                    {
                        if (_dialSettings.TryGetValue(context, out var existing))
                            dialSettings = existing;
                        else
                            dialSettings = new DialSettings();
                    }

                    _dialSettings[context] = dialSettings;

                    // CC state is created once per context and starts at MinValue clamped to
                    // 0..127. For example, a MinValue of -5 starts at 0 and 200 starts at 127. A
                    // dial that appears again keeps its current value.
                    if (!_dialCcState.ContainsKey(context))
                    {
                        _dialCcState[context] = new DialCcState
                        {
                            CurrentValue = Clamp(dialSettings.MinValue, 0, 127),
                            LastRotateTime = DateTime.UtcNow
                        };
                    }

                    Logger.Info($"willAppear (Dial) ctx={context}, CC={dialSettings.CcNumber}, useCc={dialSettings.UseCcMode}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("HandleWillAppear exception: " + ex);
            }
        }

        // ---------- DID RECEIVE SETTINGS ----------

        private static void HandleDidReceiveSettings(string action, string context, JsonElement root)
        {
            try
            {
                // Without a payload or a settings property, the stored values stay unchanged.
                if (!root.TryGetProperty("payload", out var payloadEl)) return;
                if (!payloadEl.TryGetProperty("settings", out var settingsEl)) return;

                // Empty settings are ignored so that an empty object does not reset stored values
                // to defaults.
                if (!IsNonEmptyObject(settingsEl))
                {
                    Logger.Info("didReceiveSettings with empty settings for ctx=" + context + ", action=" + action);
                    return;
                }

                if (action == "com.alnolia.midi.note")
                {
                    // Replaces the whole KeySettings. Fields missing from the message take
                    // KeySettings defaults and are not merged with the previous values.
                    var keySettings = ParseKeySettings(settingsEl);
                    _keySettings[context] = keySettings;
                    // Actualiza estado toggle solo si el guardado fue explícito
                    if (keySettings.IsToggle && keySettings.ToggleIsOnSet)
                        _keyToggleState[context] = keySettings.ToggleIsOn;
                    Logger.Info($"didReceiveSettings (Key) ctx={context}, note={keySettings.Note}, ch={keySettings.Channel}, vel={keySettings.Velocity}, toggle={keySettings.IsToggle}, img='{keySettings.ToggleOnImage}', port='{keySettings.MidiPortName}'");
                }
                else if (action == "com.alnolia.midi.dial")
                {
                    // Replaces the dial settings but leaves the CC state untouched. A current
                    // value outside the new min/max is brought back into range by the clamp on the
                    // next rotation.
                    var dialSettings = ParseDialSettings(settingsEl);
                    _dialSettings[context] = dialSettings;
                    Logger.Info($"didReceiveSettings (Dial) ctx={context}, useCc={dialSettings.UseCcMode}, cc={dialSettings.CcNumber}, ccCh={dialSettings.CcChannel}, accel={dialSettings.CcAccelEnabled}, port='{dialSettings.MidiPortName}'");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("HandleDidReceiveSettings exception: " + ex);
            }
        }

        // ---------- SEND TO PLUGIN ----------

        private static void HandleSendToPlugin(string action, string context, JsonElement root)
        {
            try
            {
                // Uses the device remembered for the context, because these inspector messages are
                // checked without a device field of their own. A blocked change shows an alert and
                // resends the flag to the inspector.
                if (!IsAuthorizedForContext(context))
                {
                    Logger.Info("Blocked sendToPlugin ctx=" + context + " → unauthorized device");
                    SendShowAlertAsync(context);
                    SendHardwareAuthorizedOnlyToInspector(action, context);
                    return;
                }

                if (!root.TryGetProperty("payload", out var payloadEl))
                {
                    Logger.Info("sendToPlugin sin payload");
                    return;
                }


                // Accepts both {"settings":{...}} and a flat payload that is the settings object
                // itself.
                JsonElement settingsEl;

                if (!payloadEl.TryGetProperty("settings", out settingsEl))
                {
                    // Si no viene envuelto, puede que el payload YA sea los settings.
                    settingsEl = payloadEl;
                }

                // An empty object is ignored, so it cannot reset the stored settings to defaults.
                if (!IsNonEmptyObject(settingsEl))
                {
                    Logger.Info("sendToPlugin con settings vacíos para ctx=" + context + ", action=" + action);
                    return;
                }

                if (action == "com.alnolia.midi.note")
                {
                    var keySettings = ParseKeySettings(settingsEl);
                    _keySettings[context] = keySettings;
                    // Actualiza estado toggle solo si el guardado fue explícito
                    if (keySettings.IsToggle && keySettings.ToggleIsOnSet)
                        _keyToggleState[context] = keySettings.ToggleIsOn;
                    Logger.Info($"sendToPlugin (Key) ctx={context}, note={keySettings.Note}, ch={keySettings.Channel}, vel={keySettings.Velocity}, toggle={keySettings.IsToggle}, img='{keySettings.ToggleOnImage}', port='{keySettings.MidiPortName}'");
                }
                else if (action == "com.alnolia.midi.dial")
                {
                    var dialSettings = ParseDialSettings(settingsEl);
                    _dialSettings[context] = dialSettings;
                    Logger.Info($"sendToPlugin (Dial) ctx={context}, useCc={dialSettings.UseCcMode}, cc={dialSettings.CcNumber}, ccCh={dialSettings.CcChannel}, accel={dialSettings.CcAccelEnabled}, port='{dialSettings.MidiPortName}'");
                }
                else
                {
                    // Only the note and dial actions store settings. Any other action is just
                    // logged.
                    Logger.Info("sendToPlugin ignorado para action=" + action);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("HandleSendToPlugin exception: " + ex);
            }
        }

        // ---------- PROPERTY INSPECTOR DID APPEAR ----------

        private static async void HandlePropertyInspectorDidAppear(string action, string context)
        {
            try
            {
                // The port list comes from MidiOutput each time an inspector appears, so newly
                // added outputs show up.
                string[] ports = MidiOutput.GetAvailableOutputs();
                Logger.Info("PropertyInspectorDidAppear → ctx=" + context + ", ports=" + string.Join(", ", ports));

                object settingsPayload;

                if (action == "com.alnolia.midi.note")
                {
                    // Creates and stores default settings for an unknown context, so the inspector
                    // always gets values and the context is included in later broadcasts.
                    if (!_keySettings.TryGetValue(context, out var keySettings))
                    {
                        keySettings = new KeySettings();
                        _keySettings[context] = keySettings;
                    }

                    // The keys match the names ParseKeySettings reads, so the inspector can send
                    // this object back unchanged.
                    settingsPayload = new
                    {
                        midiPortName = keySettings.MidiPortName,
                        note = keySettings.Note,
                        channel = keySettings.Channel,
                        velocity = keySettings.Velocity,
                        offVelocityEnabled = keySettings.OffVelocityEnabled,
                        offVelocity = keySettings.OffVelocity,
                        isToggle = keySettings.IsToggle,
                        toggleOnImage = keySettings.ToggleOnImage,
                        toggleIsOn = _keyToggleState.TryGetValue(context, out var isOn) && isOn
                    };
                }
                else if (action == "com.alnolia.midi.dial")
                {
                    if (!_dialSettings.TryGetValue(context, out var dialSettings))
                    {
                        dialSettings = new DialSettings();
                        _dialSettings[context] = dialSettings;
                    }

                    // The keys match the names ParseDialSettings reads. Press toggle state is not
                    // included because it is never saved.
                    settingsPayload = new
                    {
                        useCcMode = dialSettings.UseCcMode,
                        ccNumber = dialSettings.CcNumber,
                        ccChannel = dialSettings.CcChannel,
                        step = dialSettings.Step,
                        minValue = dialSettings.MinValue,
                        maxValue = dialSettings.MaxValue,
                        ccAccelEnabled = dialSettings.CcAccelEnabled,
                        cwNote = dialSettings.CwNote,
                        cwVelocity = dialSettings.CwVelocity,
                        cwChannel = dialSettings.CwChannel,
                        ccwNote = dialSettings.CcwNote,
                        ccwVelocity = dialSettings.CcwVelocity,
                        ccwChannel = dialSettings.CcwChannel,
                        notesChannel = dialSettings.NotesChannel,
                        pressEnabled = dialSettings.PressEnabled,
                        pressToggle = dialSettings.PressToggle,
                        pressNote = dialSettings.PressNote,
                        pressVelocity = dialSettings.PressVelocity,
                        pressOffVelocityEnabled = dialSettings.PressOffVelocityEnabled,
                        pressOffVelocity = dialSettings.PressOffVelocity,
                        midiPortName = dialSettings.MidiPortName
                    };
                }
                else
                {
                    // Other actions get no reply.
                    return;
                }

                bool authorizedForPi = IsAuthorizedForContext(context);
                // The payload combines ports, settings and both authorization flags for this
                // context.
                var msg = new
                {
                    action = action,
                    @event = "sendToPropertyInspector",
                    context = context,
                    payload = new
                    {
                        ports = ports,
                        settings = settingsPayload,
                        hardwareAuthorized = authorizedForPi,
                        unauthorized = !authorizedForPi
                    }
                };

                string json = JsonSerializer.Serialize(msg);
                Logger.Info($">>> sendToPropertyInspector ctx={context} hwAuth(ctx)={authorizedForPi}");
                await SendAsync(json);
            }
            catch (Exception ex)
            {
                Logger.Error("HandlePropertyInspectorDidAppear exception: " + ex);
            }
        }

        // ---------- KEY DOWN / UP ----------

        private static void HandleKeyDown(string action, string context, JsonElement root)
        {
            try
            {
                // Only the note action plays on key press. Key presses of other actions are
                // ignored.
                if (action != "com.alnolia.midi.note") return;

                // A second device check with an alert. It also holds if this handler is called
                // from anywhere other than the gated branch in HandleMessage.
                if (!IsAuthorizedDeviceForEvent("keyDown", root))
                {
                    Logger.Info("Blocked (KeyDown) ctx=" + context + " → unauthorized device");
                    SendShowAlertAsync(context);   // muestra el "!" en el botón
                    return;
                }

                // Default settings are stored for an unknown context, so later events find an
                // entry.
                if (!_keySettings.TryGetValue(context, out var settings))
                {
                    settings = new KeySettings();
                    _keySettings[context] = settings;
                }

                // Returns before the toggle flips, so pressing a key without a port leaves its
                // on/off state, image and saved settings unchanged.
                if (string.IsNullOrEmpty(settings.MidiPortName))
                {
                    Logger.Info("HandleKeyDown (Key): No MIDI port selected.");
                    return;
                }

                Logger.Info($"HandleKeyDown (Key) ctx={context}, note={settings.Note}, ch={settings.Channel}, vel={settings.Velocity}, toggle={settings.IsToggle}, img='{settings.ToggleOnImage}', port='{settings.MidiPortName}'");

                // The port is looked up by name in MidiOutput before the mode is chosen, and both
                // branches send through it.
                var midi = MidiOutput.GetOrCreate(settings.MidiPortName);

                if (settings.IsToggle)
                {
                    // Flips the stored state. A context with no state yet counts as off, so its
                    // first press turns it on.
                    bool newState = !(_keyToggleState.TryGetValue(context, out bool cur) && cur);
                    _keyToggleState[context] = newState;

                    // Mostramos el estado 0 (OFF) o 1 según el toggle.
                    int state = newState ? 1 : 0;
                    // The key shows the new state right away, before any MIDI is sent.
                    SendSetStateAsync(context, state);

                    if (newState && !string.IsNullOrEmpty(settings.ToggleOnImage))
                        SendSetImageAsync(context, settings.ToggleOnImage);
                    else if (!newState && !string.IsNullOrEmpty(settings.ToggleOnImage))
                        SendSetImageAsync(context, null);

                    // The full key settings are saved with the new toggleIsOn, so a later
                    // willAppear or didReceiveSettings carrying them restores the same state.
                    var msg = new
                    {
                        midiPortName = settings.MidiPortName,
                        note = settings.Note,
                        channel = settings.Channel,
                        velocity = settings.Velocity,
                        offVelocityEnabled = settings.OffVelocityEnabled,
                        offVelocity = settings.OffVelocity,
                        isToggle = settings.IsToggle,
                        toggleOnImage = settings.ToggleOnImage,
                        toggleIsOn = newState
                    };

                    SendSetSettingsAsync(context, msg);

                    // En toggle, el envío de MIDI depende del nuevo estado:
                    int offVel = settings.OffVelocityEnabled ? Clamp(settings.OffVelocity, 0, 127) : 0;
                    // When turning on, the velocity is clamped to 1..127, so 0 becomes 1 and 200
                    // becomes 127. When turning off, the off velocity is used instead.
                    int onVel = newState ? Clamp(settings.Velocity, 1, 127) : offVel;

                    Logger.Info($"Key Toggle {(newState ? "ON" : "OFF")} → note={settings.Note}, ch={settings.Channel}, vel={onVel} on {settings.MidiPortName}");
                    // A toggle sends a single SendNoteOnOff per press, with the on velocity or the
                    // off velocity depending on the new state.
                    midi.SendNoteOnOff(settings.Channel, settings.Note, onVel);
                }
                else
                {
                    Logger.Info($"Key Push → NOTE ON note={settings.Note}, ch={settings.Channel}, vel={settings.Velocity} on {settings.MidiPortName}");
                    // Push mode sends the stored Velocity on key down. The matching off velocity
                    // is sent by HandleKeyUp on release.
                    midi.SendNoteOnOff(settings.Channel, settings.Note, settings.Velocity);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("HandleKeyDown exception: " + ex);
            }
        }

        private static void HandleKeyUp(string action, string context, JsonElement root)
        {
            try
            {
                // Keys of other actions and keys on devices not in the list are ignored silently
                // on release, without an alert.
                if (action != "com.alnolia.midi.note") return;
                if (!IsAuthorizedDeviceForEvent("keyUp", root)) return;

                // Unlike key down, no default settings are created here, so a release with no
                // stored settings sends nothing.
                if (!_keySettings.TryGetValue(context, out var settings)) return;

                // En modo toggle, el KeyUp NO dispara nada
                if (settings.IsToggle) return;

                if (string.IsNullOrEmpty(settings.MidiPortName))
                    return;

                var midi = MidiOutput.GetOrCreate(settings.MidiPortName);

                // Same off-velocity rule as the toggle path: 0 unless enabled, and clamped to
                // 0..127 when enabled.
                int offVel = settings.OffVelocityEnabled ? Clamp(settings.OffVelocity, 0, 127) : 0;
                Logger.Info($"Key Push → NOTE OFF note={settings.Note}, ch={settings.Channel}, vel={offVel} on {settings.MidiPortName}");
                // Release goes through the same SendNoteOnOff call as press, with the off
                // velocity.
                midi.SendNoteOnOff(settings.Channel, settings.Note, offVel);
            }
            catch (Exception ex)
            {
                Logger.Error("HandleKeyUp exception: " + ex);
            }
        }

        // ---------- DIAL ROTATE ----------

        private static void HandleDialRotate(string action, string context, JsonElement root)
        {
            try
            {
                if (action != "com.alnolia.midi.dial") return;

                // Blocked rotations show an alert and send nothing.
                if (!IsAuthorizedDeviceForEvent("dialRotate", root))
                {
                    Logger.Info("Blocked (DialRotate) ctx=" + context + " → unauthorized device");
                    SendShowAlertAsync(context);
                    return;
                }

                // Ticks come from payload.ticks. A missing payload or field ends the call quietly.
                if (!root.TryGetProperty("payload", out var payloadEl)) return;
                if (!payloadEl.TryGetProperty("ticks", out var ticksEl)) return;

                // Ticks are signed. GetInt32 throws on a non-integer value, which the catch below
                // logs.
                int ticks = ticksEl.GetInt32();
                // Zero ticks carry no direction, so nothing is sent.
                if (ticks == 0) return;

                if (!_dialSettings.TryGetValue(context, out var settings))
                {
                    settings = new DialSettings();
                    _dialSettings[context] = settings;
                }

                // No port selected means no MIDI. The CC value also stays unchanged.
                if (string.IsNullOrEmpty(settings.MidiPortName))
                {
                    Logger.Info("DialRotate: No MIDI port selected.");
                    return;
                }

                var midi = MidiOutput.GetOrCreate(settings.MidiPortName);

                if (settings.UseCcMode)
                {
                    // CC accelerado
                    if (!_dialCcState.TryGetValue(context, out var state))
                    {
                        // Creates CC state here when willAppear did not, using the same start
                        // value of MinValue clamped to 0..127.
                        state = new DialCcState
                        {
                            CurrentValue = Clamp(settings.MinValue, 0, 127),
                            LastRotateTime = DateTime.UtcNow
                        };
                        _dialCcState[context] = state;
                    }

                    // A Step of 0 or less is treated as 1, so every tick moves the value.
                    int baseStep = Math.Max(1, settings.Step);
                    int direction = Math.Sign(ticks); // +1 horario, -1 antihorario
                    int rawSteps = Math.Abs(ticks);  // cuántos ticks trae este evento

                    // Multiplicador de aceleración según velocidad de giro
                    double multiplier = 1.0;
                    // The time gap is measured only with acceleration enabled. When it is
                    // disabled, LastRotateTime is not updated, so the first accelerated turn
                    // afterwards sees a large gap and gets 2x.
                    if (settings.CcAccelEnabled)
                    {
                        var now = DateTime.UtcNow;
                        double dt = (now - state.LastRotateTime).TotalMilliseconds;
                        state.LastRotateTime = now;

                        // Gaps under 40 ms give 8x, gaps under 120 ms give 4x, and anything slower
                        // gives 2x. With acceleration enabled the step is therefore never 1x.
                        if (dt < 40)   // giro muy rápido
                            multiplier = 8.0;
                        else if (dt < 120)
                            multiplier = 4.0;
                        else
                            multiplier = 2.0; // incluso giro lento ya acelera un poco
                    }

                    // For example, Step 2 with a 30 ms gap gives 2 × 8 = 16. Rounding and the Max
                    // keep it at 1 or more.
                    int effectiveStep = (int)Math.Max(1, Math.Round(baseStep * multiplier));
                    // For example, effectiveStep 16 with ticks -3 gives 16 × 3 in the negative
                    // direction, a delta of -48.
                    int deltaTotal = direction * effectiveStep * rawSteps;
                    // Clamped to the dial's own MinValue/MaxValue, not to 0..127. For example, a
                    // current value of 100 plus -48 gives 52, which stays 52 inside 0..127.
                    int newValue = Clamp(state.CurrentValue + deltaTotal, settings.MinValue, settings.MaxValue);
                    state.CurrentValue = newValue;

                    Logger.Info($"DialRotate CC → ctx={context}, ticks={ticks}, step={baseStep}, accelEnabled={settings.CcAccelEnabled}, effectiveStep={effectiveStep}, value={newValue}");
                    // The clamped value is stored before sending, so the next rotation builds on
                    // it.
                    midi.SendCc(settings.CcChannel, settings.CcNumber, newValue);
                }
                else
                {
                    // Modo Notes: envía un NoteOn/NoteOff por cada "tick" en la dirección configurada.
                    int steps = Math.Abs(ticks);
                    int direction = Math.Sign(ticks);

                    Logger.Info($"DialRotate Notes → ctx={context}, ticks={ticks}, steps={steps}");

                    // Notes mode sends one note call per tick. For example, ticks -3 sends the
                    // counter-clockwise note three times.
                    for (int i = 0; i < steps; i++)
                    {
                        if (direction > 0)
                        {
                            Logger.Info($"Dial CW → note={settings.CwNote}, ch={settings.CwChannel}, vel={settings.CwVelocity}");
                            midi.SendNoteOnOff(settings.CwChannel, settings.CwNote, settings.CwVelocity);
                        }
                        else
                        {
                            Logger.Info($"Dial CCW → note={settings.CcwNote}, ch={settings.CcwChannel}, vel={settings.CcwVelocity}");
                            midi.SendNoteOnOff(settings.CcwChannel, settings.CcwNote, settings.CcwVelocity);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("HandleDialRotate exception: " + ex);
            }
        }

        // ---------- DIAL DOWN / UP ----------

        private static void HandleDialDown(string action, string context, JsonElement root)
        {
            try
            {
                if (action != "com.alnolia.midi.dial") return;

                // Same blocking and alert as for rotation.
                if (!IsAuthorizedDeviceForEvent("dialDown", root))
                {
                    Logger.Info("Blocked (DialDown) ctx=" + context + " → unauthorized device");
                    SendShowAlertAsync(context);
                    return;
                }

                if (!_dialSettings.TryGetValue(context, out var settings))
                {
                    settings = new DialSettings();
                    _dialSettings[context] = settings;
                }

                // Presses are ignored unless press is enabled in settings.
                if (!settings.PressEnabled) return;

                if (string.IsNullOrEmpty(settings.MidiPortName))
                {
                    Logger.Info("DialDown: No MIDI port selected.");
                    return;
                }

                var midi = MidiOutput.GetOrCreate(settings.MidiPortName);

                // Canal según el modo (CC o Notes).
                int ch = settings.UseCcMode ? settings.CcChannel : settings.NotesChannel;

                int note = settings.PressNote;
                int onVel = settings.PressVelocity;
                // The off velocity is 0 unless enabled, and clamped to 0..127 when enabled. The on
                // velocity is used as stored.
                int offVel = settings.PressOffVelocityEnabled ? Clamp(settings.PressOffVelocity, 0, 127) : 0;

                if (settings.PressToggle)
                {
                    // Flips the in-memory press state. An unknown context counts as off, so its
                    // first press turns it on.
                    bool newState = !(_dialPressToggleState.TryGetValue(context, out bool cur) && cur);
                    _dialPressToggleState[context] = newState;

                    // One send per press: the on velocity when turning on, the off velocity when
                    // turning off.
                    int vel = newState ? onVel : offVel;

                    Logger.Info($"Dial Press Toggle {(newState ? "ON" : "OFF")} → note={note}, ch={ch}, vel={vel}");
                    midi.SendNoteOnOff(ch, note, vel);
                }
                else
                {
                    Logger.Info($"Dial Press Trigger → note={note}, ch={ch}, vel={onVel}");
                    midi.SendNoteOnOff(ch, note, onVel);
                    // Trigger mode sends the on velocity and then the off velocity within the same
                    // press, so dial up has nothing left to send.
                    midi.SendNoteOnOff(ch, note, offVel);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("HandleDialDown exception: " + ex);
            }
        }

        /// <summary>
        /// Runs the same guards as the press handler but sends no MIDI.
        /// </summary>
        private static void HandleDialUp(string action, string context, JsonElement root)
        {
            try
            {
                if (action != "com.alnolia.midi.dial") return;

                if (!IsAuthorizedDeviceForEvent("dialUp", root)) return;

                if (!_dialSettings.TryGetValue(context, out var settings)) return;
                if (!settings.PressEnabled) return;

                // No enviamos nada aquí.
            }
            catch (Exception ex)
            {
                Logger.Error("HandleDialUp exception: " + ex);
            }
        }

        // ---------- Helpers ----------

        private static bool IsNonEmptyObject(JsonElement e)
        {
            // Only a JSON object with at least one property counts. For example, {} and [] give
            // false, and {"a":1} gives true.
            if (e.ValueKind != JsonValueKind.Object) return false;
            // Returns on the first property found, so the properties are never counted.
            foreach (var _ in e.EnumerateObject())
                return true;
            return false;
        }

        private static KeySettings ParseKeySettings(JsonElement s)
        {
            // Starts from a fresh default instance. Each field is overwritten only when present
            // with the expected JSON kind, so "note":"60" keeps the default note. A non-integer
            // number such as 60.5 makes GetInt32 throw, and callers catch that.
            var ks = new KeySettings();

            if (s.TryGetProperty("note", out var noteEl) && noteEl.ValueKind == JsonValueKind.Number)
                ks.Note = noteEl.GetInt32();

            if (s.TryGetProperty("channel", out var chEl) && chEl.ValueKind == JsonValueKind.Number)
                ks.Channel = chEl.GetInt32();

            if (s.TryGetProperty("velocity", out var velEl) && velEl.ValueKind == JsonValueKind.Number)
                ks.Velocity = velEl.GetInt32();

            if (s.TryGetProperty("offVelocityEnabled", out var offVelEnEl) && (offVelEnEl.ValueKind == JsonValueKind.True || offVelEnEl.ValueKind == JsonValueKind.False))
                ks.OffVelocityEnabled = offVelEnEl.GetBoolean();

            if (s.TryGetProperty("offVelocity", out var offVelEl) && offVelEl.ValueKind == JsonValueKind.Number)
                ks.OffVelocity = offVelEl.GetInt32();

            if (s.TryGetProperty("isToggle", out var toggleEl) && (toggleEl.ValueKind == JsonValueKind.True || toggleEl.ValueKind == JsonValueKind.False))
                ks.IsToggle = toggleEl.GetBoolean();

            if (s.TryGetProperty("midiPortName", out var portEl) && portEl.ValueKind == JsonValueKind.String)
                ks.MidiPortName = portEl.GetString() ?? "";

            // Cargamos primero los valores en variables locales,
            // y al final los asignamos a las propiedades
            string toggleOnImageValue = "";

            // toggleOnImage takes priority over toggleOnImagePath. When neither is a string, the
            // image is "".
            if (s.TryGetProperty("toggleOnImage", out var imgEl) && imgEl.ValueKind == JsonValueKind.String)
            {
                toggleOnImageValue = imgEl.GetString() ?? "";
            }
            else if (s.TryGetProperty("toggleOnImagePath", out var imgPathEl) && imgPathEl.ValueKind == JsonValueKind.String)
            {
                toggleOnImageValue = imgPathEl.GetString() ?? "";
            }

            // ToggleIsOnSet tells an explicit false apart from a missing field. Handlers only
            // overwrite the in-memory toggle state when it is set.
            if (s.TryGetProperty("toggleIsOn", out var stateEl) && (stateEl.ValueKind == JsonValueKind.True || stateEl.ValueKind == JsonValueKind.False)) {
                ks.ToggleIsOn = stateEl.GetBoolean();
                ks.ToggleIsOnSet = true;
            }

            ks.ToggleOnImage = toggleOnImageValue;
            return ks;
        }

        private static DialSettings ParseDialSettings(JsonElement s)
        {
            // Same rules as ParseKeySettings. No range checks happen here: Step and min/max take
            // effect only in HandleDialRotate, and velocities are used as given.
            var ds = new DialSettings();

            if (s.TryGetProperty("useCcMode", out var cmEl) && (cmEl.ValueKind == JsonValueKind.True || cmEl.ValueKind == JsonValueKind.False))
                ds.UseCcMode = cmEl.GetBoolean();

            if (s.TryGetProperty("ccNumber", out var ccEl) && ccEl.ValueKind == JsonValueKind.Number)
                ds.CcNumber = ccEl.GetInt32();

            if (s.TryGetProperty("ccChannel", out var ccChEl) && ccChEl.ValueKind == JsonValueKind.Number)
                ds.CcChannel = ccChEl.GetInt32();

            if (s.TryGetProperty("step", out var stepEl) && stepEl.ValueKind == JsonValueKind.Number)
                ds.Step = stepEl.GetInt32();

            if (s.TryGetProperty("minValue", out var minEl) && minEl.ValueKind == JsonValueKind.Number)
                ds.MinValue = minEl.GetInt32();

            if (s.TryGetProperty("maxValue", out var maxEl) && maxEl.ValueKind == JsonValueKind.Number)
                ds.MaxValue = maxEl.GetInt32();

            if (s.TryGetProperty("ccAccelEnabled", out var accelEl) && (accelEl.ValueKind == JsonValueKind.True || accelEl.ValueKind == JsonValueKind.False))
                ds.CcAccelEnabled = accelEl.GetBoolean();

            if (s.TryGetProperty("cwNote", out var cwNoteEl) && cwNoteEl.ValueKind == JsonValueKind.Number)
                ds.CwNote = cwNoteEl.GetInt32();

            if (s.TryGetProperty("cwVelocity", out var cwVelEl) && cwVelEl.ValueKind == JsonValueKind.Number)
                ds.CwVelocity = cwVelEl.GetInt32();

            if (s.TryGetProperty("cwChannel", out var cwChEl) && cwChEl.ValueKind == JsonValueKind.Number)
                ds.CwChannel = cwChEl.GetInt32();

            if (s.TryGetProperty("ccwNote", out var ccwNoteEl) && ccwNoteEl.ValueKind == JsonValueKind.Number)
                ds.CcwNote = ccwNoteEl.GetInt32();

            if (s.TryGetProperty("ccwVelocity", out var ccwVelEl) && ccwVelEl.ValueKind == JsonValueKind.Number)
                ds.CcwVelocity = ccwVelEl.GetInt32();

            if (s.TryGetProperty("ccwChannel", out var ccwChEl) && ccwChEl.ValueKind == JsonValueKind.Number)
                ds.CcwChannel = ccwChEl.GetInt32();

            if (s.TryGetProperty("notesChannel", out var notesChEl) && notesChEl.ValueKind == JsonValueKind.Number)
                ds.NotesChannel = notesChEl.GetInt32();

            if (s.TryGetProperty("pressEnabled", out var pressEnEl) && (pressEnEl.ValueKind == JsonValueKind.True || pressEnEl.ValueKind == JsonValueKind.False))
                ds.PressEnabled = pressEnEl.GetBoolean();

            if (s.TryGetProperty("pressNote", out var pressNoteEl) && pressNoteEl.ValueKind == JsonValueKind.Number)
                ds.PressNote = pressNoteEl.GetInt32();

            if (s.TryGetProperty("pressVelocity", out var pressVelEl) && pressVelEl.ValueKind == JsonValueKind.Number)
                ds.PressVelocity = pressVelEl.GetInt32();

            if (s.TryGetProperty("pressOffVelocityEnabled", out var pressOffVelEnEl) && (pressOffVelEnEl.ValueKind == JsonValueKind.True || pressOffVelEnEl.ValueKind == JsonValueKind.False))
                ds.PressOffVelocityEnabled = pressOffVelEnEl.GetBoolean();

            if (s.TryGetProperty("pressOffVelocity", out var pressOffVelEl) && pressOffVelEl.ValueKind == JsonValueKind.Number)
                ds.PressOffVelocity = pressOffVelEl.GetInt32();

            if (s.TryGetProperty("pressToggle", out var pressToggleEl) && (pressToggleEl.ValueKind == JsonValueKind.True || pressToggleEl.ValueKind == JsonValueKind.False))
                ds.PressToggle = pressToggleEl.GetBoolean();

            if (s.TryGetProperty("midiPortName", out var portEl) && portEl.ValueKind == JsonValueKind.String)
                ds.MidiPortName = portEl.GetString() ?? "";

            return ds;
        }

        /// <summary>
        /// Min is checked first, so when min is greater than max the result is min. For example,
        /// Clamp(5, 10, 0) returns 10, and Clamp(130, 0, 127) returns 127.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }

}
