// Stand-in for the game's console and player, which can't be had here: commands registered by name
// and run from a typed line, each console line printed on standard output.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal
{
	// Read by the plugin through reflection.
#pragma warning disable CS0414
	static bool m_terminalInitialized;
#pragma warning restore CS0414
	static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

	public delegate void ConsoleEvent(ConsoleEventArgs args);

	// The console starts with the game's own commands only.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public static void InitTerminal()
	{
		commands.Clear();
		m_terminalInitialized = true;
	}

	public void AddString(string text)
	{
		Console.WriteLine(text);
	}

	// (host) Runs a typed line; false when no command has its first word as name.
	public bool TryRunCommand(string text)
	{
		ConsoleCommand command;
		if (!commands.TryGetValue(text.Split(' ')[0], out command))
			return false;
		command.action(new ConsoleEventArgs { Context = this });
		return true;
	}

	public class ConsoleEventArgs
	{
		public Terminal Context;
	}

	public class ConsoleCommand
	{
		internal readonly ConsoleEvent action;

		public ConsoleCommand(string command, string description, ConsoleEvent action)
		{
			this.action = action;
			commands[command] = this;
		}
	}
}

public sealed class Player : MonoBehaviour
{
	public static Player m_localPlayer;
}
