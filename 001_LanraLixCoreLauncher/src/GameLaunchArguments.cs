using System;
using System.Collections.Generic;

namespace LanraLix.Core.Launcher;

/// <summary>The argument vector and working directory that start Minecraft.</summary>
/// <param name="Segments">The command line segments in launch order.</param>
/// <param name="NativesDirectory">The folder holding the extracted native libraries.</param>
/// <param name="ClientJarPath">The Minecraft client jar.</param>
/// <param name="MainClass">The game entry point.</param>
public sealed record GameLaunchArguments(
    IReadOnlyList<string> Segments,
    string NativesDirectory,
    string ClientJarPath,
    string MainClass)
{
    /// <summary>Gets diagnostic warnings collected while assembling the command line.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
