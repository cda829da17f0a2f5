// Stand-in for the host game's own classes, which cannot run here: only the members the plugin
// reaches, by name or by reflection. Each effect prints one line saying who and what; a warp moves
// the character. Patched and reflected methods are never inlined, so Harmony's patches take.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static readonly List<Character> AllCharacters = new List<Character>();

    public bool isBot, isZombie;
    public string characterName;
    public CharacterRefs refs = new CharacterRefs();
    public CharacterData data = new CharacterData();
    public Vector3 Center => transform.position;

    void Awake() => AllCharacters.Add(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void WarpPlayer(Vector3 position, bool poof)
    {
        transform.position = position;
        Console.WriteLine($"{characterName} warps to {position}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WarpPlayerRPC(Vector3 position, bool poof) => WarpPlayer(position, poof);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Fall(float seconds, float screenShake) => Console.WriteLine($"{characterName} falls for {seconds} s");

    [MethodImpl(MethodImplOptions.NoInlining)]
    void AddForce(Vector3 force, float minMultiplier, float maxMultiplier) => Console.WriteLine($"{characterName} is pushed with {force}");

    [MethodImpl(MethodImplOptions.NoInlining)]
    void AddForceAtPosition(Vector3 force, Vector3 position, float radius) => Console.WriteLine($"{characterName} is pushed with {force} at {position}");
}

public class CharacterRefs
{
    public PhotonView view;
}

public class CharacterData
{
    public bool dead, passedOut;
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    Camera cam;

    void Awake()
    {
        instance = this;
        cam = GetComponent<Camera>();
    }
}

public class CharacterInput : MonoBehaviour
{
    public Vector2 movementInput;
    public bool usePrimaryWasPressed, usePrimaryIsPressed, usePrimaryWasReleased;
    public bool useSecondaryWasPressed, useSecondaryIsPressed, useSecondaryWasReleased;

    // reads the held keys: W A S D move, Mouse0 and Mouse1 are the primary and secondary use
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample()
    {
        ResetInput();
        movementInput = new Vector2(Axis(KeyCode.D, KeyCode.A), Axis(KeyCode.W, KeyCode.S));
        usePrimaryWasPressed = Input.GetKeyDown(KeyCode.Mouse0);
        usePrimaryIsPressed = Input.GetKey(KeyCode.Mouse0);
        useSecondaryWasPressed = Input.GetKeyDown(KeyCode.Mouse1);
        useSecondaryIsPressed = Input.GetKey(KeyCode.Mouse1);
    }

    static float Axis(KeyCode plus, KeyCode minus) => (Input.GetKey(plus) ? 1 : 0) - (Input.GetKey(minus) ? 1 : 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ResetInput()
    {
        movementInput = default;
        usePrimaryWasPressed = usePrimaryIsPressed = usePrimaryWasReleased = false;
        useSecondaryWasPressed = useSecondaryIsPressed = useSecondaryWasReleased = false;
    }
}

public class Campfire : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Light_Rpc() => Console.WriteLine("The campfire is lit");
}
