// The host program: builds the level, loads the plug-in as BepInEx does, then runs the commands read from standard input.
using System;
using Example;

var level = Level.Build();
level.LoadPlugin();
var host = new Host(level);
Console.WriteLine("[host] level built, plug-in loaded. " + Host.Help);
string line;
while ((line = Console.ReadLine()) != null) host.Execute(line);
