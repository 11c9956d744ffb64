/*
 * Reads and sets the master speaker volume through the Windows multimedia mixer API in winmm.dll.
 * The public static VolumePercent property converts between a 0–100 percentage and a raw value
 * scaled against 65535, and calls GetVolume or SetVolume to do the work. Both methods follow the
 * same sequence: open mixer device 0, find the speakers destination line by its component type,
 * look up that line's volume control by type, then read or write one unsigned value through an
 * unmanaged buffer. Each step runs only if the previous one returned MMSYSERR_NOERROR, and nested
 * finally blocks free each unmanaged buffer and close the mixer handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Torrimex.Toolkit
{
	public class SystemAudio
	{
		#region Enumerations

		/// <summary>
		/// Control-type values are built from class and units bits, so VOLUME works out to
		/// 0x50000000 | 0x00030000 | 1 = 0x50030001, the type passed to mixerGetLineControls.
		/// </summary>
		private const uint MIXERCONTROL_CT_CLASS_FADER = 0x50000000;
		private const uint MIXERCONTROL_CT_UNITS_UNSIGNED = 0x00030000;

		#region Control Type Constants
		// Volume
		private const uint MIXERCONTROL_CONTROLTYPE_VOLUME =
			(MIXERCONTROL_CT_CLASS_FADER |
			MIXERCONTROL_CT_UNITS_UNSIGNED | 1);
		private const uint MIXERCONTROL_CONTROLTYPE_FADER =
			(MIXERCONTROL_CT_CLASS_FADER |
			MIXERCONTROL_CT_UNITS_UNSIGNED);
		#endregion

		#region MIXERLINE_COMPONENTTYPE_DST Constants
		// Master Component
		private const uint MIXERLINE_COMPONENTTYPE_DST_FIRST = 0x00000000;
		/// <summary>
		/// Speakers is destination type 4 (0 + 4); both volume methods put it in
		/// MIXERLINE.dwComponentType so mixerGetLineInfo finds the line by type.
		/// </summary>
		private const uint MIXERLINE_COMPONENTTYPE_DST_SPEAKERS = 
			(MIXERLINE_COMPONENTTYPE_DST_FIRST + 4);
		#endregion

		#region GetLineInfo Flag Constants

		/// <summary>
		/// These flags select a line lookup by component type, a single control lookup by its type,
		/// and value access; GetVolume passes the same value flag, 0, to mixerGetControlDetails.
		/// </summary>
		private const uint MIXER_GETLINEINFOF_COMPONENTTYPE = 0x00000003;
		private const uint MIXER_GETLINECONTROLSF_ONEBYTYPE = 0x00000002;
		private const uint MIXER_SETCONTROLDETAILSF_VALUE = 0x00000000;

		#endregion

		#endregion

		#region Structures

		#region UnionBounds
		/// <summary>
		/// Union Bounds
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
			private struct UnionBoundsUnsigned
		{
			/// <summary>
			/// The unsigned and signed bounds are placed at the same offset, 100, in MIXERCONTROL,
			/// so a control's range can be read either way.
			/// </summary>
			public uint dwMinimum;
			public uint dwMaximum;
		}

		/// <summary>
		/// Union Bounds
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
			private struct UnionBoundsSigned
		{
			public int lMinimum;
			public int lMaximum;
		}
		#endregion

		private struct MIXERLINETARGET
		{
			public uint dwType;
			public uint dwDeviceID;
			public ushort wMid;
			public ushort wPid;
			public ushort vDriverVersion;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAXPNAMELEN)]
			public string szPname;

			/// <summary>
			/// A struct constructor must assign every field, so all fields except the type are
			/// zeroed and szPname starts empty.
			/// </summary>
			public MIXERLINETARGET(uint pdwType)
			{			
				dwType = pdwType;
				dwDeviceID = 0;
				wMid = 0;
				wPid = 0;
				vDriverVersion = 0;
				szPname = string.Empty;
			}		
		}

		/// <summary>
		/// Filled by mixerGetLineInfo; callers set only cbStruct and dwComponentType, then read
		/// back dwLineID for the control lookup.
		/// </summary>
		private struct MIXERLINE
		{
			public uint cbStruct;
			public uint dwDestination;
			public uint dwSource;
			public uint dwLineID;
			public uint fdwLine;
			public IntPtr dwUser;
			public uint dwComponentType;
			public uint cChannels;
			public uint cConnections;
			public uint cControls;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=MIXER_SHORT_NAME_CHARS)]
			public string szShortName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=MIXER_LONG_NAME_CHARS)]
			public string szName;
			public MIXERLINETARGET Target;
		}

		[StructLayout(LayoutKind.Sequential,CharSet = CharSet.Auto)]
		private struct MIXERCONTROLDETAILS_UNSIGNED
		{
			/// <summary>
			/// Holds one value per channel; with cChannels set to 1, a single value goes in or out.
			/// </summary>
			public uint dwValue;
		}

		/// <summary>
		/// Offsets follow the field sizes: five 4-byte fields end at 20, the 16-byte short name
		/// ends at 36 and the 64-byte name at 100. The bounds overlap at 100, and cSteps and
		/// cbCustomData overlap at 124. The names are fixed byte arrays, which is why the struct is
		/// unsafe.
		/// </summary>
		[StructLayout(LayoutKind.Explicit,CharSet = CharSet.Auto)]
		private unsafe struct MIXERCONTROL
		{
			[FieldOffset(0)] public uint cbStruct;
			[FieldOffset(4)] public uint dwControlID;
			[FieldOffset(8)] public uint dwControlType;
			[FieldOffset(12)] public uint fdwControl;
			[FieldOffset(16)] public uint cMultipleItems;
			[FieldOffset(20)] public fixed byte szShortName[MIXER_SHORT_NAME_CHARS];
			[FieldOffset(36)] public fixed byte szName[MIXER_LONG_NAME_CHARS];
			[FieldOffset(100)] public UnionBoundsSigned ubs;
			[FieldOffset(100)] public UnionBoundsUnsigned ubus;
			[FieldOffset(124)] public uint cSteps;
			[FieldOffset(124)] public uint cbCustomData;
		}

		/// <summary>
		/// dwControlID and dwControlType share offset 8; here dwControlType is filled for a lookup
		/// by type, and pamxctrl points to an unmanaged buffer of cbmxctrl bytes that receives one
		/// MIXERCONTROL.
		/// </summary>
		[StructLayout(LayoutKind.Explicit,CharSet = CharSet.Auto)]
		private struct MIXERLINECONTROLS
		{
			[FieldOffset(0)] public uint cbStruct;
			[FieldOffset(4)] public uint dwLineID;
			[FieldOffset(8)] public uint dwControlID;
			[FieldOffset(8)] public uint dwControlType;
			[FieldOffset(12)] public uint cControls;
			[FieldOffset(16)] public uint cbmxctrl;
			[FieldOffset(20)] public IntPtr pamxctrl;
		}

		/// <summary>
		/// hwndOwner and cMultipleItems share offset 12; paDetails points to cbDetails bytes
		/// holding the value for each channel.
		/// </summary>
		[StructLayout(LayoutKind.Explicit,CharSet = CharSet.Auto)]
		private struct MIXERCONTROLDETAILS
		{
			[FieldOffset(0)] public uint cbStruct;
			[FieldOffset(4)] public uint dwControlID;
			[FieldOffset(8)] public uint cChannels;
			[FieldOffset(12)] public IntPtr hwndOwner;
			[FieldOffset(12)] public uint cMultipleItems;
			[FieldOffset(16)] public uint cbDetails;
			[FieldOffset(20)] public IntPtr paDetails;
		}

#endregion
		/// <summary>
		/// Raw full-scale value for percentage conversion: 100 percent maps to 65535.
		/// </summary>
		private const float SYSTEM_AUDIO_MAX = ushort.MaxValue;

		private const int MIXER_SHORT_NAME_CHARS = 16;
		private const int MIXER_LONG_NAME_CHARS = 64;
		private const int MAXPNAMELEN = 32;
		/// <summary>
		/// Evaluates to 0, so the id given to mixerOpen is read as a mixer device identifier.
		/// </summary>
		private const uint MIXER_OBJECTF_MIXER = (0x0 << 28);
		private const int MMSYSERR_NOERROR = 0;

		#region External Functions

		[DllImport("winmm.dll")]
		static extern int mixerOpen(
			ref IntPtr phmx,
			uint uMxId,
			IntPtr dwCallback,
			IntPtr dwInstance,
			uint fdwOpen
			);

		[DllImport("winmm.dll")]
		static extern int mixerClose(IntPtr hmx);

		[DllImport("winmm.dll")]
		static extern int mixerGetLineInfo(
			IntPtr hmxobj,
			ref MIXERLINE pmxl,
			uint fdwInfo
			);

		[DllImport("winmm.dll")]
		static extern int mixerGetLineControls(
			IntPtr hmxobj,
			ref MIXERLINECONTROLS pmxlc,
			uint fdwControls
			);

		[DllImport("winmm.dll")]
		static extern int mixerSetControlDetails(
			IntPtr hmxobj,
			ref MIXERCONTROLDETAILS pmxcd,
			uint fdwDetails
			);

		[DllImport("winmm.dll")]
		static extern int mixerGetControlDetails(
			IntPtr hmxobj,
			ref MIXERCONTROLDETAILS pmxcd,
			uint fdwDetails
			);

		#endregion

		/// <summary>
		/// The class keeps no state, and its volume members are all static.
		/// </summary>
		public SystemAudio()
		{
		}

		/// <summary>
		/// Getter: 100 * raw / 65535, so raw 32767 gives about 49.998, and a failed read (-1) gives
		/// a slightly negative percentage. Setter: 50 becomes (int)(0.5 * 65535) = (int)32767.5 =
		/// 32767, the fraction dropped by the cast.
		/// </summary>
		public static float VolumePercent
		{
			get { return (float)(100d * GetVolume() / SYSTEM_AUDIO_MAX); }
			set { SetVolume((int)((value / 100d) * SYSTEM_AUDIO_MAX)); }
		}

		#region Set/Get Volume

		/// <summary>
		/// Returns the winmm code of the last call made: mixerOpen's error if opening fails,
		/// otherwise the first failing lookup or the set call's own result. The line and control
		/// are looked up again on each call.
		/// </summary>
		private static int SetVolume(int dwVolume)
		{
			int result;

			IntPtr hmixer = IntPtr.Zero;


			// If opening fails, there is no handle to close, so the method returns before entering
			// the try whose finally calls mixerClose.
			result = mixerOpen(ref hmixer,0,IntPtr.Zero,IntPtr.Zero,MIXER_OBJECTF_MIXER);

			if (result != MMSYSERR_NOERROR)
				return result;

			try
			{
				MIXERLINE mxline = new MIXERLINE();

				// cbStruct gets the marshalled size so the API can check which structure layout it
				// was given.
				mxline.cbStruct = (uint)Marshal.SizeOf(mxline);
				mxline.dwComponentType = MIXERLINE_COMPONENTTYPE_DST_SPEAKERS;

				// On success, mxline.dwLineID identifies the speakers line for the control lookup
				// below.
				result = mixerGetLineInfo(hmixer,ref mxline,MIXER_GETLINEINFOF_COMPONENTTYPE);

				if (result == MMSYSERR_NOERROR)
				{
					MIXERLINECONTROLS mxline_controls = new MIXERLINECONTROLS();
					mxline_controls.cbStruct = (uint)Marshal.SizeOf(mxline_controls);
					mxline_controls.dwLineID = mxline.dwLineID;
					mxline_controls.dwControlType = MIXERCONTROL_CONTROLTYPE_VOLUME;
					// Exactly one control is requested, which matches the buffer sized for a
					// single MIXERCONTROL below.
					mxline_controls.cControls = 1;
					MIXERCONTROL mxControl = new MIXERCONTROL();		
					mxControl.cbStruct = (uint)Marshal.SizeOf(mxControl);

					// The API writes the found control into this unmanaged buffer, which the
					// matching finally frees.
					mxline_controls.pamxctrl = Marshal.AllocHGlobal(Marshal.SizeOf(mxControl));
					try
					{
						// Copies the prepared struct, including its cbStruct, into the buffer
						// before the API reads it.
						Marshal.StructureToPtr(mxControl,mxline_controls.pamxctrl,true);
						mxline_controls.cbmxctrl = (uint)Marshal.SizeOf(mxControl);
						result = mixerGetLineControls(hmixer,ref mxline_controls,MIXER_GETLINECONTROLSF_ONEBYTYPE );

						if (result == MMSYSERR_NOERROR)
						{
							MIXERCONTROLDETAILS mxline_details = new MIXERCONTROLDETAILS();

							MIXERCONTROLDETAILS_UNSIGNED pvcVolume =
								new MIXERCONTROLDETAILS_UNSIGNED();


							pvcVolume.dwValue = (uint)dwVolume;

							mxline_details.cbStruct = (uint)Marshal.SizeOf(mxline_details);
							mxline_details.hwndOwner = IntPtr.Zero;

							// Reads the filled control back out of the buffer; its dwControlID
							// tells mixerSetControlDetails which control to change.
							mxControl = (MIXERCONTROL)Marshal.PtrToStructure(
								mxline_controls.pamxctrl,
								typeof(MIXERCONTROL));

							mxline_details.dwControlID = mxControl.dwControlID;
							mxline_details.paDetails = Marshal.AllocHGlobal(Marshal.SizeOf(pvcVolume));
							try
							{
								Marshal.StructureToPtr(pvcVolume, mxline_details.paDetails, true);
								mxline_details.cbDetails = (uint)Marshal.SizeOf(pvcVolume);
								// With one channel, the single value is applied to the control as
								// a whole.
								mxline_details.cChannels = 1;
								result = mixerSetControlDetails(hmixer,ref mxline_details,MIXER_SETCONTROLDETAILSF_VALUE);
							}
							finally
							{
								Marshal.FreeHGlobal(mxline_details.paDetails);
							}

						}
					}
					finally
					{
						Marshal.FreeHGlobal(mxline_controls.pamxctrl);
					}

				}
			}
			finally
			{
				// Runs after the inner finally blocks have freed both buffers, so once mixerOpen
				// succeeds the handle is closed on every path, exceptions included.
				mixerClose(hmixer);
			}

			return result;
		}


		/// <summary>
		/// Follows the same steps as SetVolume but reads the value instead of writing it. Returns
		/// the raw value cast to int, or -1 if the open, a lookup or the read fails; the winmm
		/// error code is not passed on.
		/// </summary>
		private static int GetVolume()
		{
			int vol = -1;

			int result;

			IntPtr hmixer = IntPtr.Zero;


			result = mixerOpen(ref hmixer,0,IntPtr.Zero,IntPtr.Zero,MIXER_OBJECTF_MIXER);

			if (result != MMSYSERR_NOERROR)
				return vol;



			try
			{
				MIXERLINE mxline = new MIXERLINE();

				mxline.cbStruct = (uint)Marshal.SizeOf(mxline);
				mxline.dwComponentType = MIXERLINE_COMPONENTTYPE_DST_SPEAKERS;

				result = mixerGetLineInfo(hmixer,ref mxline,MIXER_GETLINEINFOF_COMPONENTTYPE);

				if (result == MMSYSERR_NOERROR)
				{
					MIXERLINECONTROLS mxline_controls = new MIXERLINECONTROLS();
					mxline_controls.cbStruct = (uint)Marshal.SizeOf(mxline_controls);
					mxline_controls.dwLineID = mxline.dwLineID;
					mxline_controls.dwControlType = MIXERCONTROL_CONTROLTYPE_VOLUME;
					mxline_controls.cControls = 1;
					MIXERCONTROL mxControl = new MIXERCONTROL();		
					mxControl.cbStruct = (uint)Marshal.SizeOf(mxControl);

					mxline_controls.pamxctrl = Marshal.AllocHGlobal(Marshal.SizeOf(mxControl));
					try
					{
						Marshal.StructureToPtr(mxControl,mxline_controls.pamxctrl,true);
						mxline_controls.cbmxctrl = (uint)Marshal.SizeOf(mxControl);

						result = mixerGetLineControls(hmixer,ref mxline_controls,MIXER_GETLINECONTROLSF_ONEBYTYPE);

						if (result == MMSYSERR_NOERROR)
						{
							MIXERCONTROLDETAILS mxline_details = new MIXERCONTROLDETAILS();

							MIXERCONTROLDETAILS_UNSIGNED pvcVolume =
								new MIXERCONTROLDETAILS_UNSIGNED();

							mxline_details.cbStruct = (uint)Marshal.SizeOf(mxline_details);
							mxline_details.hwndOwner = IntPtr.Zero;

							mxControl = (MIXERCONTROL)Marshal.PtrToStructure(
								mxline_controls.pamxctrl,
								typeof(MIXERCONTROL));

							mxline_details.dwControlID = mxControl.dwControlID;
							mxline_details.paDetails = Marshal.AllocHGlobal(Marshal.SizeOf(pvcVolume));
							try
							{
								// The buffer starts with a zero value, which
								// mixerGetControlDetails then overwrites.
								Marshal.StructureToPtr(pvcVolume, mxline_details.paDetails, true);
								mxline_details.cbDetails = (uint)Marshal.SizeOf(pvcVolume);
								mxline_details.cChannels = 1;
								result = mixerGetControlDetails(hmixer,ref mxline_details,MIXER_SETCONTROLDETAILSF_VALUE);

								if (result == MMSYSERR_NOERROR)
								{
									// Copies the value the API wrote into paDetails into managed
									// memory, which must happen before the finally frees the
									// buffer.
									pvcVolume = (MIXERCONTROLDETAILS_UNSIGNED)Marshal.PtrToStructure(
										mxline_details.paDetails,
										typeof(MIXERCONTROLDETAILS_UNSIGNED));

									vol = (int)pvcVolume.dwValue;
								}

							}
							finally
							{
								Marshal.FreeHGlobal(mxline_details.paDetails);
							}

						}
					}
					finally
					{
						Marshal.FreeHGlobal(mxline_controls.pamxctrl);
					}

				}
			}
			finally
			{
				mixerClose(hmixer);
			}

			return vol;
		}

		#endregion

	}
}
