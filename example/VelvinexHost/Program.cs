using System;
using System.Globalization;
using VelvinexHost;

// Runs the plugin in the stand-in game for the seconds given (default 3) at 60 frames a second.
float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 3f;
HostSession session = HostSession.Start();
Console.WriteLine($"Host: {session.Plugins.Count} plugin(s) from {session.PluginPath}, config in {session.ConfigFolder}");
int frames = session.Run(seconds);
Console.WriteLine($"Host: ran {frames} frames ({seconds.ToString(CultureInfo.InvariantCulture)} s) in the room as actor {HostSession.LocalActor}");
