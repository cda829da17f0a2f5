// Does the host's part: loads the plugin as the loader does, builds the stand-in world, and runs one
// frame for each command read from standard input (see the README).
using Photon.Pun;
using Photon.Realtime;
using PeakTrolls;
using UnityEngine;
using UnityEngine.SceneManagement;

// The plugin is added before any world object exists, so its Awake runs here, ahead of the
// characters, camera and input.
var loader = new GameObject("PeakTrolls");
loader.AddComponent<Plugin>();

// The ground is a 100 by 1 by 100 box whose top face is at y = 0, so it covers -50 to 50 on x and
// z; a character moved beyond that has nothing under it.
new GameObject("Ground") { transform = { position = new Vector3(0, -0.5f, 0) } }.AddComponent<Collider>().size = new Vector3(100, 1, 100);
PhotonNetwork.CurrentRoom = new Room { Name = "room1" };
// Names match without regard to case, so "look ana" finds Ana; an unknown name throws, and the
// command is echoed as not understood.
var characters = new Dictionary<string, Character>(StringComparer.OrdinalIgnoreCase);
var me = new Player { ActorNumber = 1, NickName = "Me" };
// Each character is a 1 by 2 by 1 box centred at height 1, so it stands on the ground from 0 to 2.
// A null owner gives the character to Me.
Character Spawn(string name, float x, float z, Player owner, int viewID, bool bot = false, bool zombie = false)
{
    var go = new GameObject(name) { transform = { position = new Vector3(x, 1, z) } };
    go.AddComponent<Collider>().size = new Vector3(1, 2, 1);
    var c = go.AddComponent<Character>();
    (c.characterName, c.isBot, c.isZombie) = (name, bot, zombie);
    c.refs.view = go.AddComponent<PhotonView>();
    (c.refs.view.Owner, c.refs.view.ViewID) = (owner ?? me, viewID);
    return characters[name] = c;
}
var ana = new Player { ActorNumber = 2, NickName = "Ana" };
ana.CustomProperties["ptrolls"] = Plugin.Version;   // her own copy of the plugin tags her so
Character.localCharacter = Spawn("Me", 0, 0, me, 1001);
Spawn("Ana", 0, 10, ana, 2001);
Spawn("Bo", 6, 10, new Player { ActorNumber = 3, NickName = "Bo" }, 3001);
// Bot and Zed get no owner, so both belong to Me, like Me's own character.
Spawn("Bot", -6, 10, null, 1002, bot: true);
Spawn("Zed", 10, 4, null, 1003, zombie: true);
// Me starts as both the local player and the host; "as" and "host" move these seats later.
PhotonNetwork.LocalPlayer = PhotonNetwork.MasterClient = me;

var camera = new GameObject("Camera");
camera.AddComponent<Camera>();
camera.AddComponent<MainCamera>();
var input = new GameObject("Input").AddComponent<CharacterInput>();
var campfire = new GameObject("Campfire").AddComponent<Campfire>();
Character lookAt = characters["Ana"];
string shown = null;
// A frame prints the sampled input line only when one of these keys is held.
var heldKeys = new[] { KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.Mouse0, KeyCode.Mouse1 };

Frame();   // the game runs before anyone types, so the plugin marks the host's own player
for (string line; (line = Console.ReadLine()) != null;)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // A key is held for one frame only: every command starts with no keys down.
    Input.keys.Clear();
    try
    {
        switch (words.FirstOrDefault()?.ToLowerInvariant())
        {
            case null: break;
            // The word sky clears the target, which points the camera straight up.
            case "look": lookAt = words[1] == "sky" ? null : characters[words[1]]; break;
            case "as":
                Character.localCharacter = characters[words[1]];
                // Taking a character's seat also makes its owner the local player, so the next
                // Service delivers the events queued for that player.
                PhotonNetwork.LocalPlayer = Character.localCharacter.refs.view.Owner;
                break;
            case "host": PhotonNetwork.MasterClient = characters[words[1]].refs.view.Owner; break;
            // Both clocks move forward by the same number of seconds.
            case "wait": Time.time += float.Parse(words[1]); Time.unscaledTime += float.Parse(words[1]); break;
            case "campfire": campfire.Light_Rpc(); break;
            case "scene": SceneManager.LoadScene("NextLevel"); break;
            case "down": characters[words[1]].data.passedOut = true; break;
            case "dead": characters[words[1]].data.dead = true; break;
            case "up": characters[words[1]].data.dead = characters[words[1]].data.passedOut = false; break;
            case "move": characters[words[1]].transform.position = new Vector3(float.Parse(words[2]), float.Parse(words[3]), float.Parse(words[4])); break;
            case "set":
                // All the words between the command and the last two form the section. For
                // example, "set Charges (host decides) Swap 3" gives section "Charges (host
                // decides)", key Swap and value 3.
                loader.GetComponent<Plugin>().Config[string.Join(" ", words[1..^2]), words[^2]].SetSerializedValue(words[^1]);
                break;
            default:
                foreach (var key in words)
                    Input.keys.Add(Enum.Parse<KeyCode>(key.Length == 1 && char.IsDigit(key[0]) ? "Alpha" + key : key, true));
                break;
        }
    }
    catch (Exception) { Console.WriteLine("?? " + line); }
    Frame();
}

// one frame: network delivery, Update, input sampling, drawing
void Frame()
{
    // The camera sits at the local character's centre and faces the target. From Me at (0, 1, 0)
    // toward Ana at (0, 1, 10), that means facing +z.
    camera.transform.position = Character.localCharacter.Center;
    camera.transform.forward = lookAt == null ? Vector3.up : (lookAt.Center - camera.transform.position).normalized;
    // Queued events reach the plugin before its Update runs, so a seat taken with "as" handles
    // them in that same frame.
    PhotonNetwork.NetworkingClient.Service();
    loader.SendMessage("Update");
    input.Sample();
    if (heldKeys.Any(Input.keys.Contains))
        Console.WriteLine($"input: move {input.movementInput} primary {input.usePrimaryIsPressed} secondary {input.useSecondaryIsPressed}");
    GUI.labels.Clear();
    loader.SendMessage("OnGUI");
    var screen = string.Join("\n", GUI.labels.Select(l => "| " + l));
    // The screen is printed only when its text differs from the last one printed, so an unchanged
    // HUD prints nothing.
    if (screen != shown) Console.WriteLine(shown = screen);
}
