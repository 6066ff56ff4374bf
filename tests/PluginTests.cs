/*
 * Checks that loading sets the default settings and announces the plugin, and that destroying the
 * loader undoes the command registration.
 */
using Xunit;

namespace DryPits.Tests
{
	public class PluginTests : HostedTest
	{
		[Fact]
		public void LoadingBindsTheSettingsAndPatchesTheGameUntilDestroyed()
		{
			Assert.True(Plugin.Enabled.Value);
			Assert.Equal(1f, Plugin.FillSpeed.Value);
			Assert.False(Plugin.VerboseLog.Value);
			Assert.Contains("[Info   :Dry Pits] Dry Pits 0.3.0 ready: ", Output);

			// The console's start is patched: it registers the command.
			Terminal.InitTerminal();
			Assert.True(new Terminal().TryRunCommand("drypits"));

			// After this, a new InitTerminal no longer registers drypits.
			UnityEngine.Object.Destroy(loader);
			Terminal.InitTerminal();
			Assert.False(new Terminal().TryRunCommand("drypits"));
		}
	}
}
