/*
 * Sets the system volume from an optional single argument, then prints the current level.
 */
using System;
using System.Globalization;
using Torrimex.Toolkit;

namespace Example
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			if (args.Length == 1)
				SystemAudio.VolumePercent = float.Parse(args[0], CultureInfo.InvariantCulture);
			Console.WriteLine(SystemAudio.VolumePercent.ToString(CultureInfo.InvariantCulture));
		}
	}
}
