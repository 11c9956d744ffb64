/*
 * Tests volume rounding and rejection against the machine's real, shared volume state.
 */
using Xunit;

namespace Torrimex.Toolkit.Tests
{
	public class SystemAudioTests
	{
		[Fact]
		public void SettingFiftyReadsBackTheTruncatedLevel()
		{
			SystemAudio.VolumePercent = 50;

			// Expects 50 to read back as 100 × 32767 / 65535, about 49.9992.
			Assert.Equal((float)(100d * 32767 / 65535), SystemAudio.VolumePercent);
		}

		[Fact]
		public void RefusedLevelIsDiscardedAndLeavesTheVolume()
		{
			SystemAudio.VolumePercent = 50;
			// Captured after the read-back, so the comparison ignores truncation.
			float before = SystemAudio.VolumePercent;

			SystemAudio.VolumePercent = -10;

			Assert.Equal(before, SystemAudio.VolumePercent);
		}
	}
}
