/*
 * Builds one level, then reads console lines until input ends and maps each line's first word to
 * one action on that level, followed by frames. State then prints the head's parent, position and
 * physics flags, the plug-in's label, the clip count and the RPCs sent, draining the RPC log so
 * each line shows only what its command caused.
 */
using System;
using System.Linq;
using CarryDeadFriends;
using CarryDeadFriends.Example;
using Photon.Pun;
using UnityEngine;

// The host's part: the plug-in starts, one level is built, and each typed line becomes a key press,
// a move, a message from the network or a wait, followed by frames and one line of state.
const string Commands = "grab, e, z, enter, leave, wait N, remote-carry, remote-drop, beep";
var level = Level.Load();
Console.WriteLine("[Example] Level loaded. Commands: " + Commands);
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    int frames = 1;
    switch (words.FirstOrDefault())
    {
        case "grab": level.Grab(); break;
        case "e": EngineLoop.HoldKey(KeyCode.E); break;
        case "z": EngineLoop.HoldKey(KeyCode.Z); break;
        case "enter": level.WalkInto(level.ExtractionRoom); break;
        case "leave": level.WalkInto(level.PlainRoom); break;
        // "wait 5" runs five frames; without a valid number the guard fails and the line falls to
        // default.
        case "wait" when words.Length == 2 && int.TryParse(words[1], out frames): break;
        // Delivers the call as if from the friend's client, passing the friend's view ID to the
        // head's [PunRPC] method.
        case "remote-carry": level.HeadView.ReceiveRPC("CarryStartRPC", level.Friend.photonView.ViewID); break;
        case "remote-drop": level.HeadView.ReceiveRPC("CarryEndRPC"); break;
        case "beep": CarryHudPatch.TestPlayBeep(level.LocalPlayer.transform.position); break;
        default:
            Console.WriteLine($"[Example] Unknown command '{line}'. Commands: {Commands}");
            // Skips the frames and the state line.
            continue;
    }
    Level.Frames(frames);
    Console.WriteLine("> " + line + ": " + State(level));
}

static string State(Level level)
{
    var head = level.Head.transform;
    var hud = level.Hud;
    string rpcs = string.Join(", ", PhotonView.Sent.Select(r => $"{r.method} to {r.target} ({string.Join(", ", r.args)})"));
    // Cleared so the next line lists only newer RPCs.
    PhotonView.Sent.Clear();
    return $"head on {(head.parent != null ? head.parent.name : "nothing")} at {head.position}, grabbed by local player {level.HeadPhys.grabbedLocal}, "
        + $"kinematic {level.HeadPhys.rb.isKinematic}, colliders {(level.Head.GetComponent<Collider>().enabled ? "on" : "off")}; "
        + $"HUD {(hud != null && hud.gameObject.activeSelf ? $"shown at {hud.fontSize:F1}" : "hidden")}; clips played {AudioSource.Played.Count}; "
        + $"RPCs sent: {(rpcs == "" ? "none" : rpcs)}";
}
