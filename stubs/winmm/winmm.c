/*
 * Stand-in for the mixer functions of winmm.dll, so that SystemAudio runs where there is no winmm
 * and no sound device. It models one mixer, device 0, whose one destination line is the speakers,
 * with one volume control spanning 0..65535. The level lives for the life of the process. The
 * structures follow the layouts that src/SystemAudio.cs declares on a 64-bit runtime.
 */
#include <stdint.h>
#include <string.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALPARAM 11
#define MIXERR_INVALLINE 1024
#define MIXERR_INVALCONTROL 1025

#define MIXERLINE_COMPONENTTYPE_DST_SPEAKERS 4u
#define MIXERCONTROL_CONTROLTYPE_VOLUME 0x50030001u

#define SPEAKERS_LINE_ID 0xFFFF0000u
#define VOLUME_CONTROL_ID 1u
#define VOLUME_MAXIMUM 65535u

typedef struct
{
	uint32_t cbStruct;
	uint32_t dwDestination;
	uint32_t dwSource;
	uint32_t dwLineID;
	uint32_t fdwLine;
	void *dwUser;
	uint32_t dwComponentType;
	uint32_t cChannels;
	uint32_t cConnections;
	uint32_t cControls;
	char szShortName[16];
	char szName[64];
	struct
	{
		uint32_t dwType;
		uint32_t dwDeviceID;
		uint16_t wMid;
		uint16_t wPid;
		uint16_t vDriverVersion;
		char szPname[32];
	} Target;
} MIXERLINE;

typedef struct
{
	uint32_t cbStruct;
	uint32_t dwControlID;
	uint32_t dwControlType;
	uint32_t fdwControl;
	uint32_t cMultipleItems;
	char szShortName[16];
	char szName[64];
	uint32_t dwMinimum;
	uint32_t dwMaximum;
	uint32_t dwReserved[4];
	uint32_t cSteps;
} MIXERCONTROL;

typedef struct __attribute__((packed))
{
	uint32_t cbStruct;
	uint32_t dwLineID;
	uint32_t dwControlType;
	uint32_t cControls;
	uint32_t cbmxctrl;
	MIXERCONTROL *pamxctrl;
} MIXERLINECONTROLS;

typedef struct __attribute__((packed))
{
	uint32_t cbStruct;
	uint32_t dwControlID;
	uint32_t cChannels;
	uint32_t cMultipleItems;
	uint32_t cbDetails;
	uint32_t *paDetails;
} MIXERCONTROLDETAILS;

static uint32_t level = VOLUME_MAXIMUM;
static int mixer;

int mixerOpen(void **phmx, uint32_t uMxId, void *dwCallback, void *dwInstance, uint32_t fdwOpen)
{
	if (uMxId != 0)
		return MMSYSERR_BADDEVICEID;
	*phmx = &mixer;
	return MMSYSERR_NOERROR;
}

int mixerClose(void *hmx)
{
	return MMSYSERR_NOERROR;
}

int mixerGetLineInfo(void *hmxobj, MIXERLINE *pmxl, uint32_t fdwInfo)
{
	if (pmxl->cbStruct < sizeof(MIXERLINE))
		return MMSYSERR_INVALPARAM;
	if (pmxl->dwComponentType != MIXERLINE_COMPONENTTYPE_DST_SPEAKERS)
		return MIXERR_INVALLINE;
	pmxl->dwLineID = SPEAKERS_LINE_ID;
	pmxl->cControls = 1;
	strcpy(pmxl->szShortName, "Speakers");
	strcpy(pmxl->szName, "Speakers");
	return MMSYSERR_NOERROR;
}

int mixerGetLineControls(void *hmxobj, MIXERLINECONTROLS *pmxlc, uint32_t fdwControls)
{
	if (pmxlc->dwLineID != SPEAKERS_LINE_ID)
		return MIXERR_INVALLINE;
	if (pmxlc->dwControlType != MIXERCONTROL_CONTROLTYPE_VOLUME)
		return MIXERR_INVALCONTROL;
	MIXERCONTROL *control = pmxlc->pamxctrl;
	control->dwControlID = VOLUME_CONTROL_ID;
	control->dwControlType = MIXERCONTROL_CONTROLTYPE_VOLUME;
	strcpy(control->szShortName, "Volume");
	strcpy(control->szName, "Speakers Volume");
	control->dwMinimum = 0;
	control->dwMaximum = VOLUME_MAXIMUM;
	control->cSteps = VOLUME_MAXIMUM;
	return MMSYSERR_NOERROR;
}

int mixerGetControlDetails(void *hmxobj, MIXERCONTROLDETAILS *pmxcd, uint32_t fdwDetails)
{
	if (pmxcd->dwControlID != VOLUME_CONTROL_ID)
		return MIXERR_INVALCONTROL;
	*pmxcd->paDetails = level;
	return MMSYSERR_NOERROR;
}

int mixerSetControlDetails(void *hmxobj, MIXERCONTROLDETAILS *pmxcd, uint32_t fdwDetails)
{
	if (pmxcd->dwControlID != VOLUME_CONTROL_ID)
		return MIXERR_INVALCONTROL;
	if (*pmxcd->paDetails > VOLUME_MAXIMUM)
		return MMSYSERR_INVALPARAM;
	level = *pmxcd->paDetails;
	return MMSYSERR_NOERROR;
}
