using System;
using System.Runtime.InteropServices;

namespace Welsanex
{
  /// <summary>
  /// The old way of muting the speakers through the winmm mixer - obsoleted by Vista ...
  /// </summary>
  public class LegacyAudioHelper
  {
    #region Public members
    /// <summary>
    /// Sets the mute switch of the speaker destination line on mixer device 0: true mutes, false
    /// unmutes. Any step that fails returns silently after closing the handle, and the caller gets
    /// no result.
    /// </summary>
    public static void Mute(bool on)
    {
      var mixer = 0;
      // Nothing has been allocated yet, so a failed open can return without cleanup.
      if (mixerOpen(out mixer, 0/*MIXER_OBJECTF_MIXER*/, 0, 0, 0) != MMSYSERR_NOERROR) return;

      MIXERLINE mixerLine = default(MIXERLINE);
      mixerLine.cbStruct = Marshal.SizeOf(mixerLine);
      // The line is looked up by component type. cbStruct and dwComponentType must be filled in
      // before the call, and the driver fills in dwLineID.
      mixerLine.dwComponentType = MIXERLINE_COMPONENTTYPE_DST_SPEAKERS;

      if (mixerGetLineInfoA( mixer, ref mixerLine, MIXER_GETLINEINFOF_COMPONENTTYPE) != MMSYSERR_NOERROR) { mixerClose(mixer); return; }

      //MIXERCONTROL.cbStruct
      int sizeMixerControl = 148;

      MIXERCONTROL mixerControl = default(MIXERCONTROL);
      MIXERLINECONTROLS MixerLineControls = default(MIXERLINECONTROLS);
      // Unmanaged buffer that the driver writes one MIXERCONTROL into. It must stay allocated
      // until PtrToStructure below has copied it out.
      MixerLineControls.pamxctrl = Marshal.AllocCoTaskMem(sizeMixerControl);
      MixerLineControls.cbStruct = Marshal.SizeOf(MixerLineControls);
      MixerLineControls.dwLineID = mixerLine.dwLineID;

      // With ONEBYTYPE, dwControl carries the control type to search for rather than a control id,
      // and only one control is returned.
      MixerLineControls.dwControl = MIXERCONTROL_CONTROLTYPE_MUTE;
      MixerLineControls.cControls = 1;
      MixerLineControls.cbmxctrl = sizeMixerControl;
      mixerControl.cbStruct = sizeMixerControl;

      if (mixerGetLineControlsA(mixer, ref MixerLineControls, MIXER_GETLINECONTROLSF_ONEBYTYPE) != MMSYSERR_NOERROR) { Marshal.FreeCoTaskMem(MixerLineControls.pamxctrl); mixerClose(mixer); return; }
      // Copies the control the driver filled in. Only dwControlID is used afterwards.
      mixerControl = (MIXERCONTROL) Marshal.PtrToStructure(MixerLineControls.pamxctrl, typeof(MIXERCONTROL));

      MIXERCONTROLDETAILS mixerControlDetails = default(MIXERCONTROLDETAILS);
      // item 0 is used for a control without multiple items. cChannels 1 applies the single value
      // to every channel of the line uniformly.
      mixerControlDetails.item = 0;
      mixerControlDetails.dwControlID = mixerControl.dwControlID;
      mixerControlDetails.cbStruct = Marshal.SizeOf(mixerControlDetails);
      MIXERCONTROLDETAILS_BOOLEAN controlDetails = default(MIXERCONTROLDETAILS_BOOLEAN);
      mixerControlDetails.cbDetails = Marshal.SizeOf(controlDetails);
      mixerControlDetails.cChannels = 1;
      // Convert.ToInt32 maps true to 1 and false to 0, the two states of a boolean switch.
      controlDetails.dwValue = Convert.ToInt32(on);
      mixerControlDetails.paDetails = Marshal.AllocCoTaskMem(Marshal.SizeOf(controlDetails));
      // fDeleteOld is false because the freshly allocated buffer holds no earlier structure to
      // free.
      Marshal.StructureToPtr(controlDetails, mixerControlDetails.paDetails, false);

      mixerSetControlDetails(mixer, ref mixerControlDetails, MIXER_SETCONTROLDETAILSF_VALUE);

      // Both buffers are freed and the handle closed after the set call whatever it returned.
      Marshal.FreeCoTaskMem(mixerControlDetails.paDetails);
      Marshal.FreeCoTaskMem(MixerLineControls.pamxctrl);
      mixerClose(mixer);
    }

    /// <summary>
    /// Reads the mute switch of the speaker line. Returns false both when sound is not muted and
    /// when any mixer call fails, so false alone does not show that sound is audible.
    /// </summary>
    public static bool IsMuted()
    {
      var mixer = 0;
      if (mixerOpen(out mixer, 0/*MIXER_OBJECTF_MIXER*/, 0, 0, 0) != MMSYSERR_NOERROR) return false;

      MIXERLINE mixerLine = default(MIXERLINE);
      mixerLine.cbStruct = Marshal.SizeOf(mixerLine);
      mixerLine.dwComponentType = MIXERLINE_COMPONENTTYPE_DST_SPEAKERS;

      // On failure only the opened handle needs closing, because no buffer is allocated yet.
      if (mixerGetLineInfoA(0, ref mixerLine, MIXER_GETLINEINFOF_COMPONENTTYPE) != MMSYSERR_NOERROR) { mixerClose(mixer); return false; }

      //MIXERCONTROL.cbStruct
      int sizeMixerControl = 148;

      MIXERCONTROL mixerControl = default(MIXERCONTROL);
      MIXERLINECONTROLS MixerLineControls = default(MIXERLINECONTROLS);
      MixerLineControls.pamxctrl = Marshal.AllocCoTaskMem(sizeMixerControl);
      MixerLineControls.cbStruct = Marshal.SizeOf(MixerLineControls);
      MixerLineControls.dwLineID = mixerLine.dwLineID;

      MixerLineControls.dwControl = MIXERCONTROL_CONTROLTYPE_MUTE;
      MixerLineControls.cControls = 1;
      MixerLineControls.cbmxctrl = sizeMixerControl;
      mixerControl.cbStruct = sizeMixerControl;

      if (mixerGetLineControlsA(0, ref MixerLineControls, MIXER_GETLINECONTROLSF_ONEBYTYPE) != MMSYSERR_NOERROR) { Marshal.FreeCoTaskMem(MixerLineControls.pamxctrl); mixerClose(mixer); return false; }
      mixerControl = (MIXERCONTROL) Marshal.PtrToStructure(MixerLineControls.pamxctrl, typeof(MIXERCONTROL));

      MIXERCONTROLDETAILS mixerControlDetails = default(MIXERCONTROLDETAILS);
      MIXERCONTROLDETAILS_BOOLEAN controlDetails = default(MIXERCONTROLDETAILS_BOOLEAN);
      mixerControlDetails.item = 0;
      mixerControlDetails.dwControlID = mixerControl.dwControlID;
      mixerControlDetails.cbStruct = Marshal.SizeOf(mixerControlDetails);
      mixerControlDetails.cbDetails = Marshal.SizeOf(controlDetails);
      mixerControlDetails.cChannels = 1;
      // This buffer receives the current switch value; the zeroed structure copied into it is
      // overwritten by the driver.
      mixerControlDetails.paDetails = Marshal.AllocCoTaskMem(Marshal.SizeOf(controlDetails));
      Marshal.StructureToPtr(controlDetails, mixerControlDetails.paDetails, false);

      int ret = mixerGetControlDetails(0, ref mixerControlDetails, MIXER_GETCONTROLDETAILSF_VALUE);
      // The buffer is read back only on success. Otherwise controlDetails keeps its zero default.
      if (ret == MMSYSERR_NOERROR)
        controlDetails = (MIXERCONTROLDETAILS_BOOLEAN) Marshal.PtrToStructure(mixerControlDetails.paDetails, typeof(MIXERCONTROLDETAILS_BOOLEAN));

      Marshal.FreeCoTaskMem(mixerControlDetails.paDetails);
      Marshal.FreeCoTaskMem(MixerLineControls.pamxctrl);
      mixerClose(mixer);
      // Any nonzero switch value counts as muted.
      return ret == MMSYSERR_NOERROR && controlDetails.dwValue > 0;
    }

    #region struct MIXERCAPS
    // This structure is passed to the mixerGetDevCaps function to 
    //  retrieve the capabilities of an audio mixer device. 
    public struct MIXERCAPS
    {		  
      /// <summary>
      /// Field order and sizes must match the native layout exactly, since the struct is marshalled
      /// by position.
      /// </summary>
      public int wMid;		    // manufacturer identifier 
      public int wPid;		    // product identifier 
      public int vDriverVersion;	// version of the driver
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst=MAXPNAMELEN)]
      public string szPname;// product name 
      public int fdwSupport;	  // misc. support bits 
      public int cDestinations; // count of destinations 
    }
    #endregion
		#region struct MIXERCONTROL
		// This structure is passed in some mixer calls to identify 
		//  and describe one mixer control. 
		public struct MIXERCONTROL
		{ 
			/// <summary>
			/// The caller sets cbStruct before a call; the remaining fields are written by the
			/// driver.
			/// </summary>
			public int cbStruct;		            // size in Byte of MIXERCONTROL structure 
			public int dwControlID;	              // unique control id for mixer device 
			public int dwControlType;             // MIXERCONTROL_CT_XXX class 
			public int fdwControl; 		            // MIXERCONTROL_CONTROLF_X 
			public int cMultipleItems; 	          // if MIXERCONTROL_CONTROLF_MULTIPLE set 
			/// <summary>
			/// Without an explicit CharSet the struct marshals as ANSI, so each ByValTStr occupies
			/// SizeConst bytes inline. This matches the fixed buffers that the ...A entry points
			/// fill.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=MIXER_SHORT_NAME_CHARS)]
			public string szShortName;// short name of control
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=MIXER_LONG_NAME_CHARS)]
			public string szName;     // long name of control 
			public int lMinimum; 		            // Minimum value
			public int lMaximum; 		            // Maximum value
			[ MarshalAs(UnmanagedType.U4, SizeConst=10) ] 	
			public int reserved ; 		// reserved structure space
			}
		#endregion
		#region struct MIXERCONTROLDETAILS
		// This structure is passed to the mixerGetControlDetails and
		//  mixerSetControlDetails functions to get and set control details.
		public struct MIXERCONTROLDETAILS
		{ 
			public int cbStruct;		 // size in Byte of MIXERCONTROLDETAILS 
			public int dwControlID;	 // control id to get/set details on 
			public int cChannels;		 // number of channels in paDetails array 
			public int item;		 // hwndOwner or cMultipleItems 
			public int cbDetails;		 // size of _one_ details_XX struct 
			/// <summary>
			/// Must point to caller-owned memory of cChannels * cbDetails bytes for the whole call.
			/// </summary>
			public IntPtr paDetails;	 // pointer to array of details_XX structs 
		
		}
		#endregion
		#region struct MIXERCONTROLDETAILS_BOOLEAN
		/// <summary>
		/// One 32-bit value per channel, where nonzero means the switch is on. Its marshalled size
		/// is what goes into cbDetails.
		/// </summary>
		private struct MIXERCONTROLDETAILS_BOOLEAN 
		{
			public int dwValue;
		}
		#endregion
		#region struct MIXERCONTROLDETAILS_UNSIGNED
		public struct MIXERCONTROLDETAILS_UNSIGNED 
		{
			public int dwValue;
		}
		#endregion
		#region struct MIXERLINE
		// This structure is passed to the mixerGetLineInfo function to 
		//  get information about an audio line. 
		public struct MIXERLINE
		{
			/// <summary>
			/// Must equal Marshal.SizeOf of this struct before the call so the driver accepts the
			/// layout.
			/// </summary>
			public int cbStruct;                                // size of MIXERLINE structure
			public int dwDestination;                           // zero based destination index
			public int dwSource;                                // zero based source index 
			public int dwLineID;                                // unique line id for mixer device 
			public int fdwLine;                                 // state/information about line 
			public int dwUser;                                  // driver specific information 
			public int dwComponentType;                         // component type line connects to 
			public int cChannels;                               // number of channels line supports 
			public int cConnections;                            // number of connections(possible) 
			public int cControls;                               // number of controls at this line 
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=MIXER_SHORT_NAME_CHARS)]
			public string szShortName;// short line name 
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=MIXER_LONG_NAME_CHARS)]
			public string szName;     // long line name 
			public int dwType;
			public int dwDeviceID;
			public int wMid;
			public int wPid;
			public int vDriverVersion;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=MAXPNAMELEN)]
			public string szPname;// product name 
		}
		#endregion
		#region struct MIXERLINECONTROLS
		// This structure is passed to the mixerGetLineControls functions
		//  to get line control information. 
		public struct MIXERLINECONTROLS
		{ 
			public int cbStruct;	 // size in Byte of MIXERLINECONTROLS 
			public int dwLineID;	 // line id (from MIXERLINE.dwLineID) 
			public int dwControl;	 // MIXER_GETLINECONTROLSF_ONEBYID or 
					 // MIXER_GETLINECONTROLSF_ONEBYTYPE 
			public int cControls;	 // count of controls pmxctrl points to
			public int cbmxctrl;	 // size in Byte of _one_ MIXERCONTROL 
			/// <summary>
			/// Caller-owned buffer of cControls * cbmxctrl bytes that the driver writes into.
			/// </summary>
			public IntPtr pamxctrl;	 // pointer to first MIXERCONTROL array 
			
		}
		#endregion
    #endregion

    #region Constants

		private const int MMSYSERR_NOERROR = 0;
		private const int MAXPNAMELEN = 32;  /* max product name length (including NULL) */
		private const int MIXER_LONG_NAME_CHARS = 64;
		private const int MIXER_SHORT_NAME_CHARS = 16;
		private const int MIXER_GETLINEINFOF_COMPONENTTYPE = 3;
		private const int MIXER_GETCONTROLDETAILSF_VALUE = 0;
    private const int MIXER_GETLINECONTROLSF_ONEBYTYPE = 2;
    private const int MIXER_SETCONTROLDETAILSF_VALUE = 0;

    private const int MIXERLINE_COMPONENTTYPE_DST_FIRST = 0x00000000;
    private const int MIXERLINE_COMPONENTTYPE_SRC_FIRST = 0x00001000;
    /// <summary>
    /// Speakers are destination component type 4, so the value is 0 + 4 = 4.
    /// </summary>
    private const int MIXERLINE_COMPONENTTYPE_DST_SPEAKERS = (MIXERLINE_COMPONENTTYPE_DST_FIRST+4);
    private const int MIXERLINE_COMPONENTTYPE_SRC_MICROPHONE = (MIXERLINE_COMPONENTTYPE_SRC_FIRST+3);
    private const int MIXERLINE_COMPONENTTYPE_SRC_LINE = (MIXERLINE_COMPONENTTYPE_SRC_FIRST+2);

    private const int MIXERCONTROL_CT_CLASS_FADER = 0x50000000;
    private const int MIXERCONTROL_CT_UNITS_UNSIGNED = 0x00030000;
    private const int MIXERCONTROL_CT_CLASS_SWITCH = 0x20000000;
    private const int MIXERCONTROL_CT_SC_SWITCH_BOOLEAN = 0x00000000;    
    private const int MIXERCONTROL_CT_UNITS_BOOLEAN = 0x00010000;

    private const int MIXERCONTROL_CONTROLTYPE_FADER = (MIXERCONTROL_CT_CLASS_FADER | MIXERCONTROL_CT_UNITS_UNSIGNED);
    /// <summary>
    /// 0x50000000 | 0x00030000 = 0x50030000 for a fader, plus 1 gives 0x50030001 for volume.
    /// </summary>
    private const int MIXERCONTROL_CONTROLTYPE_VOLUME = (MIXERCONTROL_CONTROLTYPE_FADER+1);
    private const int MIXERCONTROL_CONTROLTYPE_BOOLEAN = (MIXERCONTROL_CT_CLASS_SWITCH | MIXERCONTROL_CT_SC_SWITCH_BOOLEAN | MIXERCONTROL_CT_UNITS_BOOLEAN);
    /// <summary>
    /// 0x20000000 | 0 | 0x00010000 = 0x20010000 for a boolean switch, plus 2 gives 0x20010002 for
    /// mute.
    /// </summary>
    private const int MIXERCONTROL_CONTROLTYPE_MUTE = (MIXERCONTROL_CONTROLTYPE_BOOLEAN + 2);

    #endregion

    #region imports
		[DllImport("winmm.dll")]
    private static extern int mixerClose(int hmx);

		[DllImport("winmm.dll")]
    private static extern int mixerGetControlDetails(int hmxobj, ref MIXERCONTROLDETAILS pmxcd, int fdwDetails);

		[DllImport("winmm.dll")]
    private static extern int mixerGetDevCapsA(int uMxId, MIXERCAPS pmxcaps, int cbmxcaps);

		[DllImport("winmm.dll")]
    private static extern int mixerGetID(int hmxobj, int pumxID, int fdwId);

    [DllImport("winmm.dll")]
    private static extern int mixerGetLineControlsA(int hmxobj, ref MIXERLINECONTROLS pmxlc, int fdwControls);

		[DllImport("winmm.dll")]
		private static extern int mixerGetLineInfoA(int hmxobj, ref MIXERLINE pmxl, int fdwInfo); 

		[DllImport("winmm.dll")]
		private static extern int mixerGetNumDevs();

		[DllImport("winmm.dll")]
		private static extern int mixerMessage(int hmx, int uMsg, int dwParam1, int dwParam2);

		/// <summary>
		/// phmx receives the handle that every later call in Mute takes as its first argument and
		/// that mixerClose must release.
		/// </summary>
		[DllImport("winmm.dll")]
		private static extern int mixerOpen(out int phmx, int uMxId, int dwCallback, int dwInstance, int fdwOpen);

		[DllImport("winmm.dll")]
    private static extern int mixerSetControlDetails(int hmxobj, ref MIXERCONTROLDETAILS pmxcd, int fdwDetails);
    #endregion
    }
}
