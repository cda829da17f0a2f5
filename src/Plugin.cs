/*
 * Runs a multiplayer prank plugin. Each player gets charges of four powers, fired by arrow keys at
 * the player under the crosshair or picked from an on-screen list: slip, reverse controls, swap
 * places and shove. Update drives everything each frame. It hooks the Photon event handler once,
 * lets the master client publish its settings as a room property, and tags the local player with
 * the version. It then reconciles charges with those settings and routes key presses either to the
 * open list or to the aimed powers. Effects that must run on another client travel as targeted
 * Photon events handled in OnEvent, and OnGUI draws the charge bar, timers, toasts and the list
 * from the same shared fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakTrolls
{
    /// <summary>
    /// Guid is also the Harmony id passed to PatchAll, and Version is the value MarkSelf writes on
    /// the local player.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "norraren.peaktrolls";
        public const string Name = "PeakTrolls";
        public const string Version = "0.7.0";

        /// <summary>
        /// Set in Awake; static so other types in the assembly can reach the live instance and its
        /// Toast and ResetCharges.
        /// </summary>
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        // keys
        ConfigEntry<KeyCode> keySlip, keyReverse, keySwap, keyShove;

        // charges per checkpoint
        ConfigEntry<int> chargesSlip, chargesReverse, chargesSwap, chargesShove;

        // strengths
        ConfigEntry<float> slipSeconds, reverseSeconds, shoveForce;

        /// <summary>
        /// Aiming values stay local: Settings never carries them, so each player keeps their own
        /// range and cone.
        /// </summary>
        ConfigEntry<float> aimRange;
        ConfigEntry<float> aimAngle;

        // settings that only the host's values count for
        ConfigEntry<bool> tellVictim, useWhenDead;

        /// <summary>
        /// Static because the static OtherLivingPlayers reads them; like the aiming values they
        /// never go onto the room, so each player's own choice applies.
        /// </summary>
        static ConfigEntry<bool> targetBots;
        static ConfigEntry<bool> targetZombies;
        static ConfigEntry<bool> fromAnywhere;

        /// <summary>
        /// Every message this plugin sends uses this one event code; OnEvent drops any other code,
        /// and the first payload element tells the message types apart.
        /// </summary>
        const byte EventCode = 173;
        /// <summary>
        /// Room property holding the host's nine-float settings array, written by HostPush and read
        /// by Settings.
        /// </summary>
        const string RoomKey = "ptrolls_cfg";
        /// <summary>
        /// Player property key; HasMod only checks that it is present and never compares the
        /// version string stored under it.
        /// </summary>
        const string PlayerKey = "ptrolls";

        // event types above 5 are ours
        const byte NotifyOnly = 200;
        /// <summary>
        /// Sent to the master client to ask it to warp a player whose client lacks the mod; the
        /// fourth number carries that player's PhotonView id.
        /// </summary>
        const byte SwapRelay = 201;

        // what's handed out, indexed by Power
        readonly int[] charges = new int[4];
        /// <summary>
        /// The maximum last applied for each power, so ApplyChargeChanges can shift the remaining
        /// charges by the difference when the settings change.
        /// </summary>
        readonly int[] appliedMax = new int[4];

        /// <summary>
        /// Time.time until which the reversed-controls banner shows; set only by an incoming
        /// Reverse event.
        /// </summary>
        internal static float reverseUntil;
        /// <summary>
        /// True while the target list is open, whichever power it was opened for; Update then sends
        /// the arrow keys to the list instead of the powers.
        /// </summary>
        internal static bool swapMenuOpen;
        /// <summary>
        /// Which power a pick from the list applies: Swap routes picks through DoSwap or GhostSwap,
        /// any other power through ApplyAimed.
        /// </summary>
        Power menuPower = Power.Swap;
        /// <summary>
        /// Highlighted row, clamped to the list every frame because players can join, die or leave
        /// while it is open.
        /// </summary>
        int swapIndex;

        // Ghost swap: first pick's waiting for the second
        Character ghostFirst;

        /// <summary>
        /// Current message and the unscaled time it disappears; Toast sets both for three seconds.
        /// </summary>
        string toast = "";
        float toastUntil;
        /// <summary>
        /// Makes sure OnEvent is added to EventReceived once, and only after the networking client
        /// exists.
        /// </summary>
        bool listening;
        /// <summary>
        /// Unscaled time of the next allowed host push; any config change resets it to 0, so the
        /// next frame's HostPush runs at once.
        /// </summary>
        static float nextHostPush;
        /// <summary>
        /// Room the version tag was last written for; cleared outside a room, so rejoining even the
        /// same room tags again.
        /// </summary>
        string markedRoom;

        /// <summary>
        /// Built lazily in OnGUI, since GUI.skin is only usable inside OnGUI.
        /// </summary>
        GUIStyle hud, big;

        /// <summary>
        /// Values double as indexes into charges, appliedMax and the first four settings, and as
        /// the event type byte, so they must stay 0 to 3.
        /// </summary>
        enum Power : byte
        {
            Slip = 0,
            Reverse = 1,
            Swap = 2,
            Shove = 3,
        }

        /// <summary>
        /// Binds the config, applies the patches and fills the charges before any room exists.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;

            keySlip    = Config.Bind("Keys", "Slip",           KeyCode.UpArrow, "Make the player you're looking at slip and fall");
            keyReverse = Config.Bind("Keys", "ReverseControls",KeyCode.DownArrow, "Reverse the movement and swap the mouse buttons of the player you're looking at");
            keySwap    = Config.Bind("Keys", "Swap",           KeyCode.LeftArrow, "Open the player list and swap places with someone");
            keyShove   = Config.Bind("Keys", "Shove",          KeyCode.RightArrow,"Shove the player you're looking at");

            chargesSlip    = Config.Bind("Charges (host decides)", "Slip",           1, new ConfigDescription("Uses per checkpoint", new AcceptableValueRange<int>(0, 20)));
            chargesReverse = Config.Bind("Charges (host decides)", "ReverseControls",2, new ConfigDescription("Uses per checkpoint", new AcceptableValueRange<int>(0, 20)));
            chargesSwap    = Config.Bind("Charges (host decides)", "Swap",           1, new ConfigDescription("Uses per checkpoint", new AcceptableValueRange<int>(0, 20)));
            chargesShove   = Config.Bind("Charges (host decides)", "Shove",          3, new ConfigDescription("Uses per checkpoint", new AcceptableValueRange<int>(0, 20)));

            slipSeconds    = Config.Bind<float>("Strength (host decides)", "SlipSeconds",    4f,  new ConfigDescription("How long a slipped player stays ragdolled", new AcceptableValueRange<float>(0.5f, 15f)));
            reverseSeconds = Config.Bind<float>("Strength (host decides)", "ReverseSeconds", 6f,  new ConfigDescription("How long controls stay reversed",            new AcceptableValueRange<float>(1f, 30f)));
            shoveForce     = Config.Bind<float>("Strength (host decides)", "ShoveForce",     100f, new ConfigDescription("How hard a shove is",                        new AcceptableValueRange<float>(10f, 1_500f)));

            aimRange = Config.Bind("Aiming", "Range", 40f, "How far away (meters) you can target someone");
            aimAngle = Config.Bind("Aiming", "Angle", 12f, "How close to the middle of your screen a player has to be (degrees)");
            tellVictim = Config.Bind("General (host decides)", "ShowWhoDidIt", false, "Tell trolled players who got them. Off = they just see what happened, not who did it");
            useWhenDead = Config.Bind("General (host decides)", "UseWhenDead", true, "Let players keep using their powers after they die or pass out (swap still needs you alive)");
            fromAnywhere = Config.Bind("General", "TargetFromAnywhere", true,
                "If you're not looking at anyone, slip, reverse and shove open the player list so you can hit anyone, anywhere");
            targetZombies = Config.Bind("General", "TargetZombies", false, "Let slip, shove and swap hit zombies too");
            targetBots = Config.Bind("Testing", "TargetBots", true, "Let powers hit bots too (handy for testing alone)");

            // push changed settings to the room right away
            Config.SettingChanged += (o, e) => nextHostPush = 0f;
            // Applies every Harmony patch class in this assembly under the plugin's Guid.
            new Harmony(Guid).PatchAll();
            // Every scene load refills all charges to the current maximum.
            SceneManager.sceneLoaded += (s, m) => ResetCharges();
            // Also fills them now, from the local values, since no room property exists yet.
            ResetCharges();
            Log.LogInfo(Name + " " + Version + " loaded");
        }

        // this player's own values
        float[] LocalSettings()
            => new float[] {
                chargesSlip.Value, chargesReverse.Value, chargesSwap.Value, chargesShove.Value,
                slipSeconds.Value, reverseSeconds.Value, shoveForce.Value,
                tellVictim.Value ? 1f : 0f, useWhenDead.Value ? 1f : 0f };

        // the host's values once they're on the room, else this player's own
        float[] Settings()
        {
            // Accepts the room value only if it is a float array of at least nine entries, so a
            // missing or malformed property falls back to the local config. Indexes 0-3 are
            // charges, 4-6 strengths, and 7-8 the two flags stored as 1 or 0.
            var room = PhotonNetwork.CurrentRoom;
            if (room != null && room.CustomProperties != null
                && room.CustomProperties.TryGetValue(RoomKey, out object s)
                && s is float[] a && a.Length >= 9)
                return a;
            return LocalSettings();
        }

        // the host writes its values onto the room every couple of seconds
        // when they changed
        void HostPush()
        {
            // Only the master client writes; every other client just reads the property through
            // Settings.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            if (Time.unscaledTime < nextHostPush) return;
            // At most one check every two seconds: after a push at 9.5 s the next waits until 11.5
            // s, unless SettingChanged has zeroed the timer.
            nextHostPush = Time.unscaledTime + 2f;

            var want = LocalSettings();
            var hosted = PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object s)
                ? s as float[] : null;
            // Writes only when the array differs element by element, so an unchanged config causes
            // no property traffic.
            if (hosted == null || !hosted.SequenceEqual(want))
            {
                PhotonNetwork.CurrentRoom.SetCustomProperties(
                    new Hashtable { { RoomKey, want } });
            }
        }

        // tag ourselves with our version once per room
        void MarkSelf()
        {
            if (!PhotonNetwork.InRoom) { markedRoom = null; return; }
            var room = PhotonNetwork.CurrentRoom.Name;
            if (markedRoom == room) return;
            markedRoom = room;
            // Other clients see this key through HasMod, and only then send this player Reverse
            // events or direct Swap warps.
            PhotonNetwork.LocalPlayer.SetCustomProperties(
                new Hashtable { { PlayerKey, Version } });
        }

        /// <summary>
        /// Zombies are shown as "Zombie" whatever their name; null yields "?".
        /// </summary>
        static string Who(Character c)
            => c == null ? "?" : (c.isZombie ? "Zombie" : c.characterName);

        static bool HasMod(Photon.Realtime.Player p)
            => p != null && p.CustomProperties != null && p.CustomProperties.ContainsKey(PlayerKey);

        // players running the mod; bots and zombies never count
        static bool HasMod(Character c)
            => c != null && !c.isBot && !c.isZombie && HasMod(c.refs?.view?.Owner);


        /// <summary>
        /// Indexes 7 and 8 are the flags; the 0.5 threshold turns the stored 1 or 0 back into a
        /// boolean.
        /// </summary>
        bool ShowNames() => Settings()[7] > 0.5f;
        bool DeadCanTroll() => Settings()[8] > 0.5f;
        /// <summary>
        /// Down means dead or passed out; Update combines it with DeadCanTroll to block input, and
        /// the swap code uses it to switch to the ghost swap.
        /// </summary>
        static bool IsDown(Character c) => c.data.dead || c.data.passedOut;

        internal void ResetCharges()
        {
            var s = Settings();
            // Rounds each float setting and stores it both as the current charges and as the
            // applied maximum.
            for (int i = 0; i < 4; i++) charges[i] = appliedMax[i] = Mathf.RoundToInt(s[i]);
        }

        // the charges per checkpoint changed: hand out or take back the difference
        void ApplyChargeChanges()
        {
            var s = Settings();
            for (int i = 0; i < 4; i++)
            {
                int max = Mathf.RoundToInt(s[i]);
                if (max == appliedMax[i]) continue;
                // Shifts the remaining charges by the change in maximum, clamped to 0..max. With 1
                // of 3 left and the max dropping to 1, 1 + (1 - 3) = -1 clamps to 0; with the max
                // raised from 3 to 5, 1 + 2 = 3.
                charges[i] = Mathf.Clamp(charges[i] + (max - appliedMax[i]), 0, max);
                appliedMax[i] = max;
                Toast($"{Label((Power)i)} charges set to {max}");
            }
        }

        // ---- input

        void Update()
        {
            // NetworkingClient can be null early on, so the subscription waits until it exists.
            if (!listening && PhotonNetwork.NetworkingClient != null)
            {
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                listening = true;
            }
            HostPush();
            MarkSelf();

            // Runs every frame so new charge numbers from the host take effect mid-level, not only
            // at the next scene load.
            ApplyChargeChanges();

            var me = Character.localCharacter;
            // With no character, or while down when the host forbids dead trolling, any open list
            // closes and all keys are ignored.
            if (me == null || me.data == null || (IsDown(me) && !DeadCanTroll()))
            {
                if (swapMenuOpen) CloseSwapMenu();
                return;
            }

            if (swapMenuOpen)
            {
                var list = MenuPlayers();
                if (list.Count == 0) { CloseSwapMenu(); return; }
                // Clamped because the list can shrink between frames.
                swapIndex = Mathf.Clamp(swapIndex, 0, list.Count - 1);

                // The shove key doubles as cancel, matching the → hint drawn in OnGUI.
                if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(keyShove.Value))
                { CloseSwapMenu(); return; }

                // Slip and reverse keys move up and down with wrap-around: with 3 rows, up from
                // row 0 gives (0 - 1 + 3) % 3 = 2.
                if (Input.GetKeyDown(keySlip.Value))
                    swapIndex = (swapIndex - 1 + list.Count) % list.Count;
                if (Input.GetKeyDown(keyReverse.Value))
                    swapIndex = (swapIndex + 1) % list.Count;
                // Number keys 1-9 pick rows 0-8 directly; KeyCode.Alpha1 + d works because the
                // digit key codes are consecutive.
                for (int d = 0; d < Mathf.Min(9, list.Count); d++)
                    if (Input.GetKeyDown(KeyCode.Alpha1 + d)) { Pick(list[d]); return; }

                // The swap key confirms here, so it never reopens the list while it is open.
                if (Input.GetKeyDown(keySwap.Value)
                    || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                { Pick(list[swapIndex]); return; }
                // While the list is open, every frame ends here, so no power fires behind it.
                return;
            }

            // Only one power can fire per frame, checked in this order.
            if (Input.GetKeyDown(keySlip.Value))    { TryAimed(Power.Slip);    return; }
            if (Input.GetKeyDown(keyReverse.Value)) { TryAimed(Power.Reverse); return; }
            if (Input.GetKeyDown(keyShove.Value))   { TryAimed(Power.Shove);   return; }
            if (Input.GetKeyDown(keySwap.Value))    { OpenSwapMenu();          return; }
        }

        /// <summary>
        /// Candidates for every targeting path: not the local character, not dead, with a networked
        /// owner, zombies only with TargetZombies and bots only with TargetBots. Passed-out players
        /// still count.
        /// </summary>
        static IEnumerable<Character> OtherLivingPlayers()
        {
            Character me = Character.localCharacter;
            return Character.AllCharacters.Where(c =>
                c != null && c != me
                && ((c.isZombie ? targetZombies.Value : (!c.isBot || targetBots.Value))
                    && c.data != null && !c.data.dead && c.refs != null && c.refs.view != null
                    && c.refs.view.Owner != null));
        }

        /// <summary>
        /// Picks the candidate within aimRange whose direction is closest to the camera's forward,
        /// with aimAngle as the starting limit. With Angle 12, targets at 8° and 5° yield the 5°
        /// one; one at 15° is never chosen.
        /// </summary>
        Character LookedAt()
        {
            Transform cam = GameReflection.GetCameraTransform();
            if (cam == null) return null;
            Character best = null;
            float bestAngle = aimAngle.Value;
            foreach (var c in OtherLivingPlayers())
            {
                var to = c.Center - cam.position;
                if (to.magnitude > aimRange.Value) continue;
                float angle = Vector3.Angle(cam.forward, to);
                if (angle < bestAngle) { bestAngle = angle; best = c; }
            }
            return best;
        }

        void TryAimed(Power p)
        {
            // Checked before aiming, so an empty power neither targets nor opens the list.
            if (charges[(int)p] <= 0) { Toast("No " + Label(p) + " left until the next campfire"); return; }
            var target = LookedAt();
            if (target == null)
            {
                // With TargetFromAnywhere the list opens for this power instead of failing.
                if (fromAnywhere.Value) { OpenMenu(p); return; }
                Toast("Look at someone first");
                return;
            }
            ApplyAimed(p, target);
        }

        void ApplyAimed(Power p, Character target)
        {
            // Checked again because picks from the list arrive here without passing TryAimed.
            if (charges[(int)p] <= 0) { Toast("No " + Label(p) + " left until the next campfire"); return; }
            var s = Settings();
            var cam = GameReflection.GetCameraTransform();
            // Without a camera nothing is applied and no charge is spent.
            if (cam == null) return;

            switch (p)
            {
                case Power.Slip:
                    // Slip duration comes from settings index 4.
                    GameReflection.Fall(target, s[4], 0f);
                    break;
                case Power.Shove:
                    // The shove direction is horizontal from camera to target, then lifted by 0.6
                    // and scaled by the force at index 6: with force 100 and dir (1,0,0), the push
                    // is (100, 60, 0).
                    var dir = target.Center - cam.position;
                    dir.y = 0;
                    dir.Normalize();
                    GameReflection.Fall(target, 0.6f, 0f);
                    GameReflection.PushAt(target, (dir + Vector3.up * 0.6f) * s[6], target.Center, 5f);
                    break;
                case Power.Reverse:
                    // Reverse can only take effect on the victim's own client, so it needs a real
                    // player with the mod and is sent there with the duration from index 5.
                    if (target.isBot || target.isZombie) { Toast("Reverse only works on real players"); return; }
                    if (!HasMod(target)) { Toast(Who(target) + " needs PeakTrolls for Reverse"); return; }
                    Send((byte)p, target.refs.view.Owner.ActorNumber, s[5], 0f, 0f, 0f);
                    break;
            }
            // Slip and shove act from here; a victim with the mod also gets a NotifyOnly so they
            // see a toast, while Reverse carries its own notice.
            if (p != Power.Reverse && HasMod(target))
                Send(NotifyOnly, target.refs.view.Owner.ActorNumber, (float)p, 0f, 0f, 0f);
            // The charge is spent only once the effect was issued; every early return above keeps
            // it.
            charges[(int)p]--;
            Toast(Label(p) + " → " + Who(target));
        }

        void OpenMenu(Power p)
        {
            if (charges[(int)p] <= 0) { Toast("No " + Label(p) + " left until the next campfire"); return; }
            if (!OtherLivingPlayers().Any()) { Toast("Nobody to target"); return; }
            menuPower = p;
            // Cleared so a stale ghost-swap pick can't hide anyone from this list.
            ghostFirst = null;
            swapMenuOpen = true;
            swapIndex = 0;
        }

        void OpenSwapMenu()
        {
            menuPower = Power.Swap;
            var me = Character.localCharacter;
            ghostFirst = null;
            // while you're down a swap moves two other players, so it needs two
            if (me != null && IsDown(me)
                && OtherLivingPlayers().Count() < 2)
            { Toast("A ghost swap needs two living players"); return; }
            if (charges[(int)Power.Swap] <= 0) { Toast("No Swap left until the next campfire"); return; }
            if (!OtherLivingPlayers().Any()) { Toast("Nobody to swap with"); return; }
            swapMenuOpen = true;
            swapIndex = 0;
        }

        void CloseSwapMenu() { swapMenuOpen = false; }

        List<Character> MenuPlayers()
        {
            // The ghost swap's first pick is removed so it can't be paired with itself.
            var l = OtherLivingPlayers().ToList();
            if (ghostFirst != null) l.Remove(ghostFirst);
            return l;
        }

        /// <summary>
        /// Non-swap powers apply at once and a swap while standing swaps with the local character.
        /// While down, the first pick is stored and the second starts GhostSwap, with the list
        /// staying open in between.
        /// </summary>
        void Pick(Character c)
        {
            var me = Character.localCharacter;
            if (me == null) { CloseSwapMenu(); return; }

            if (menuPower != Power.Swap)
            {
                CloseSwapMenu();
                ApplyAimed(menuPower, c);
                return;
            }
            if (!IsDown(me))
            {
                DoSwap(c);
                CloseSwapMenu();
                return;
            }
            if (ghostFirst == null)
            {
                ghostFirst = c;
                // Highlight reset because removing the first pick shifts the rows.
                swapIndex = 0;
                return;
            }
            GhostSwap(ghostFirst, c);
            CloseSwapMenu();
        }

        /// <summary>
        /// Movable if we are host and send the warp ourselves, if they have the mod and warp
        /// themselves, or if the host has it and relays.
        /// </summary>
        bool CanMove(Character x)
            => PhotonNetwork.IsMasterClient || HasMod(x) || HasMod(PhotonNetwork.MasterClient);

        /// <summary>
        /// The host broadcasts the warp RPC and notifies a modded target. Otherwise a modded target
        /// is sent its new position, and anyone else is moved through a SwapRelay to the host.
        /// </summary>
        void MoveTo(Character x, Vector3 dest)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                x.refs.view.RPC("WarpPlayerRPC", RpcTarget.All, dest, true);
                if (HasMod(x))
                    Send(NotifyOnly, x.refs.view.Owner.ActorNumber, (float)Power.Swap, 0f, 0f, 0f);
            }
            else if (HasMod(x))
                Send((byte)Power.Swap, x.refs.view.Owner.ActorNumber, dest.x, dest.y, dest.z, 0f);
            else
                Send(SwapRelay, PhotonNetwork.MasterClient.ActorNumber, dest.x, dest.y, dest.z, x.refs.view.ViewID);
        }

        // while you're down: two other players swap places. Each of them has
        // to be movable, by the host or by the mod on their side
        void GhostSwap(Character a, Character b)
        {
            // Rechecked because the two picks can be made seconds apart.
            if (a == null || b == null || a.data.dead || b.data.dead)
            { Toast("Someone in that swap isn't alive anymore"); return; }
            // The ground check applies to both players, since each goes to the other's spot.
            if (!HasGroundBelow(a) || !HasGroundBelow(b))
            { Toast("One of them is somewhere unloaded, can't swap"); return; }
            if (!CanMove(a) || !CanMove(b))
            { Toast("Ghost swap needs the host to have PeakTrolls"); return; }

            // Both positions are captured before either move, so the second move doesn't read the
            // first one's new position.
            var pa = a.Center;
            var pb = b.Center;
            MoveTo(a, pb);
            MoveTo(b, pa);
            // Costs one charge for the pair.
            charges[(int)Power.Swap]--;
            Toast("Swapped " + Who(a) + " and " + Who(b));
        }

        void DoSwap(Character target)
        {
            if (Character.localCharacter != null && IsDown(Character.localCharacter))
            { Toast("You can't swap while you're down"); return; }

            var me = Character.localCharacter;
            if (me == null || target == null) return;

            // Positions are read before anything moves: the target goes where we stood and we go
            // where they stood.
            Vector3 mine = me.Center;
            Vector3 theirs = target.Center;

            // Only the target's spot is checked, as that is where the local player goes.
            if (!HasGroundBelow(target))
            { Toast(Who(target) + " is somewhere unloaded, can't swap there"); return; }

            // The target can be moved three ways, tried in order: the host sends the RPC itself, a
            // modded target warps itself, or else the host is asked to relay. If none applies, the
            // swap ends before we move or spend a charge.
            if (PhotonNetwork.IsMasterClient)
            {
                target.refs.view.RPC("WarpPlayerRPC", RpcTarget.All, mine, true);
                if (HasMod(target))
                    Send(NotifyOnly, target.refs.view.Owner.ActorNumber, (float)Power.Swap, 0f, 0f, 0f);
            }
            else if (HasMod(target))
            {
                Send((byte)Power.Swap, target.refs.view.Owner.ActorNumber, mine.x, mine.y, mine.z, 0f);
            }
            else if (HasMod(PhotonNetwork.MasterClient))
            {
                Send(SwapRelay, PhotonNetwork.MasterClient.ActorNumber,
                    mine.x, mine.y, mine.z, target.refs.view.ViewID);
            }
            else
            { Toast("Swap needs the host or that player to have PeakTrolls"); return; }

            // The local character moves only after the target's move was sent.
            GameReflection.Warp(me, theirs);
            charges[(int)Power.Swap]--;
            Toast("Swapped with " + Who(target));
        }

        // only warp somewhere with ground under it; characters don't count
        // as ground. If the cast fails, let the swap go ahead.
        static bool HasGroundBelow(Character c)
        {
            try
            {
                // Casts 300 units down from one unit above the center; any hit that is not part of
                // a character counts as ground, so the unsorted RaycastAll order doesn't matter.
                foreach (var h in Physics.RaycastAll(c.Center + Vector3.up, Vector3.down, 300f))
                {
                    if (h.collider == null) continue;
                    // Hits on any character, the target included, are skipped.
                    if (h.collider.GetComponentInParent<Character>() != null) continue;
                    return true;
                }
                return false;
            }
            catch { return true; }
        }

        // ---- network

        // type: a Power, NotifyOnly or SwapRelay; then the target actor,
        // four numbers of the type's own, then the sender's name
        void Send(byte type, int actor, float a, float b, float c, float d)
        {
            // The layout is type, actor, four numbers, then the sender's nickname. OnEvent casts
            // positions 2-5 back to float, so the SwapRelay view id travels as a float too.
            var data = new object[] { type, actor, a, b, c, d,
                PhotonNetwork.LocalPlayer.NickName ?? "someone" };
            // Sent reliably and only to the target actor.
            PhotonNetwork.RaiseEvent(EventCode, data, new RaiseEventOptions { TargetActors = new[] { actor } }, SendOptions.SendReliable);
        }

        void OnEvent(EventData ev)
        {
            // Events with other codes are not this plugin's and are ignored.
            if (ev.Code != EventCode) return;
            try
            {
                // A malformed payload throws on these casts and is caught and logged below.
                var d = (object[])ev.CustomData;
                byte type = (byte)d[0];
                float value = (float)d[2];
                float y = (float)d[3];
                float z = (float)d[4];
                float extra = (float)d[5];
                // A payload without a seventh element shows "someone".
                string name = d.Length > 6 ? d[6] as string : "someone";

                // only the master client handles a SwapRelay
                if (type == SwapRelay)
                {
                    if (!PhotonNetwork.IsMasterClient) return;
                    // The view id comes back from the fourth number and the warp goes to all
                    // clients for that view.
                    var view = PhotonView.Find((int)extra);
                    if (view != null)
                        view.RPC("WarpPlayerRPC", RpcTarget.All, new Vector3(value, y, z), true);
                    return;
                }

                // NotifyOnly reuses the first number to say which power hit; names show only when
                // the host's ShowWhoDidIt is on.
                if (type == NotifyOnly) { Toast(Victim((Power)value, ShowNames() ? name : "Someone")); return; }

                var p = (Power)type;
                var me = Character.localCharacter;
                // A dead local player ignores Reverse and Swap and gets no toast for them.
                if (me == null || me.data == null || me.data.dead) return;

                switch (p)
                {
                    case Power.Reverse:
                        // Reverse only sets the deadline from the received duration; here it just
                        // drives the banner.
                        reverseUntil = Time.time + value;
                        break;
                    case Power.Swap:
                        // A swap request carries our new position in the first three numbers.
                        GameReflection.Warp(me, new Vector3(value, y, z));
                        break;
                }
                Toast(Victim(p, ShowNames() ? name : "Someone"));
            }
            catch (Exception e) { Log.LogError(e); }
        }

        static string Label(Power p) => p == Power.Slip ? "Slip" : p == Power.Reverse ? "Reverse" : p == Power.Swap ? "Swap" : "Shove";
        /// <summary>
        /// Any value other than the first three reads as Shove.
        /// </summary>
        static string Victim(Power p, string from)
            => p == Power.Slip ? from + " made you slip" :
               p == Power.Reverse ? from + " reversed your controls" :
               p == Power.Swap ? from + " swapped places with you" : from + " shoved you";

        /// <summary>
        /// Replaces any current message, so the latest call wins; every message is also logged.
        /// </summary>
        internal void Toast(string msg)
        {
            toast = msg;
            toastUntil = Time.unscaledTime + 3f;
            Log.LogInfo(msg);
        }

        // ---- drawing

        void OnGUI()
        {
            if (Character.localCharacter == null) return;

            if (hud == null)
                hud = new GUIStyle(GUI.skin.label) { fontSize = 18, richText = true };
            if (big == null)
                big = new GUIStyle(GUI.skin.label) { fontSize = 26, richText = true };

            // The arrow glyphs are fixed text and don't follow rebound keys.
            string bar =
                $"↑ Slip {charges[0]}    ↓ Reverse {charges[1]}    ← Swap {charges[2]}    → Shove {charges[3]}";
            Shadowed(new Rect(20, Screen.height - 40, 900, 30), bar, hud, false);

            // Countdown rounded up: with 2.3 s left it shows 3.
            if (Time.time < reverseUntil)
            {
                Shadowed(new Rect(0, Screen.height * 0.18f, Screen.width, 40),
                    $"CONTROLS REVERSED {Mathf.CeilToInt(reverseUntil - Time.time)}", big, true);
            }

            if (Time.unscaledTime < toastUntil)
            {
                Shadowed(new Rect(0, Screen.height * 0.25f, Screen.width, 40), toast, big, true);
            }

            if (swapMenuOpen)
            {
                var list = MenuPlayers();
                float w = 420;
                // 70 for the header, 34 per row, 30 for the hint line: with 3 players, 70 + 102 +
                // 30 = 202.
                float h = 70 + list.Count * 34 + 30;
                var box = new Rect((Screen.width - w) / 2, (Screen.height - h) / 2, w, h);
                GUI.Box(box, "");
                GUI.Box(box, "");
                var me = Character.localCharacter;
                string header = menuPower != Power.Swap
                    ? Label(menuPower) + " who?"
                    : me != null && IsDown(me)
                        ? (ghostFirst == null ? "Ghost swap: pick the first player" : "Swap " + Who(ghostFirst) + " with who?")
                        : "Swap with who?";
                Shadowed(new Rect(box.x + 15, box.y + 10, w, 30), header, hud, false);
                for (int i = 0; i < list.Count; i++)
                {
                    // Only the first nine rows get numbers, matching the 1-9 keys in Update.
                    string line = (i == swapIndex ? "▶ " : "   ") + (i < 9 ? (i + 1) + ". " : "") + Who(list[i]);
                    if (i == swapIndex) line = "<color=#ffd84a>" + line + "</color>";
                    Shadowed(new Rect(box.x + 15, box.y + 45 + i * 34, w, 30), line, hud, false);
                }
                Shadowed(new Rect(box.x + 15, box.y + h - 32, w, 30), "<size=14>↑↓ pick   ← or Enter confirm   1-9 quick pick   → or Esc cancel</size>", hud, false);
            }
        }

        /// <summary>
        /// Draws the bold text twice: a dark copy offset by 2 pixels, then the normal one. Centered
        /// text gets a rect sized to its content and centered horizontally, keeping only the given
        /// y.
        /// </summary>
        static void Shadowed(Rect r, string text, GUIStyle s, bool center)
        {
            text = "<b>" + text + "</b>";
            if (center)
            {
                var size = s.CalcSize(new GUIContent(text));
                r = new Rect((Screen.width - size.x) / 2, r.y, size.x + 4, size.y + 4);
            }
            // GUI.color is shared GUI state, so it is restored before the main label.
            var main = GUI.color;
            GUI.color = new Color(0, 0, 0, 0.8f);
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), text, s);
            GUI.color = main;
            GUI.Label(r, text, s);
        }
    }
}
