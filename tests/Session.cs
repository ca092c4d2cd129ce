using System;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EverlastingSeedBed;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A new session of the game for each test, as the host starts it: the plugin is loaded through
/// the Chainloader once per process, its settings are back at their defaults, and what the game
/// prints is captured.
/// </summary>
public abstract class Session : IDisposable
{
    protected static readonly string[] Built = ["set 01. Growth/Cycle seconds = 10", "give Wood 18", "give BronzeNails 8", "build"];
    protected static readonly string[] Planted = ["give CarrotSeeds 2", "use CarrotSeeds", "wait 1", "press E", "wait 1"];
    private static readonly string Config = NewConfig();
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter output = new();

    protected Session(bool client = false)
    {
        Console.SetOut(output);
        World.Start(client, false, Config, typeof(Plugin).Assembly);
        foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            foreach (ConfigEntryBase entry in info.Instance.Config.Values) entry.BoxedValue = entry.DefaultValue;
        Transactions.Status = "";
        Engine.Frame();
    }

    public void Dispose() => Console.SetOut(console);

    /// <summary>What the game printed since the session started.</summary>
    protected string Printed => output.ToString();

    protected static BedBehaviour Bed => Player.m_localPlayer.GetHoverObject().GetComponent<BedBehaviour>();

    /// <summary>Plays the host's commands and returns what the game printed meanwhile.</summary>
    protected string Play(params string[] commands)
    {
        int start = output.GetStringBuilder().Length;
        foreach (string command in commands) Commands.Run(command);
        return output.ToString()[start..];
    }

    protected static string NewConfig() => Directory.CreateTempSubdirectory("esb").FullName;

    /// <summary>Runs the host program in a process of its own and returns what it printed.</summary>
    protected static string Host(string config, string arguments, params string[] commands)
    {
        ProcessStartInfo start = new("dotnet", $"\"{typeof(Commands).Assembly.Location}\" --config \"{config}\" {arguments}")
        { RedirectStandardInput = true, RedirectStandardOutput = true };
        using Process host = Process.Start(start);
        host.StandardInput.Write(string.Join("\n", commands));
        host.StandardInput.Close();
        string printed = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return printed;
    }
}
