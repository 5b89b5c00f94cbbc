/*
 * Stand-in for the native telemetry client DataStreaming.dll, which can't be had;
 * the telemetry server behind it is not rebuilt. It holds only the exports that
 * SharedUtility.DataStreamingWrapper calls: SendConsentMessage, SendHeartbeatMessage
 * and SendSoftwareMessage. Each call writes the message with all its arguments as
 * one line to standard error and answers success.
 * Marshalling as declared in DataStreamingWrapper.cs: bool is a 4-byte BOOL (int),
 * strings and string arrays are UTF-8 char* under Mono, default calling convention.
 */
#include <stdio.h>

static const char *text(const char *s)
{
    return s ? s : "";
}

int SendConsentMessage(int consentGiven, int lfsConsentGiven, int lfs2022ConsentGiven)
{
    fprintf(stderr, "DataStreaming: SendConsentMessage consent=%d lfsConsent=%d lfs2022Consent=%d\n",
            consentGiven != 0, lfsConsentGiven != 0, lfs2022ConsentGiven != 0);
    fflush(stderr);
    return 1;
}

int SendHeartbeatMessage(int isFunctional)
{
    fprintf(stderr, "DataStreaming: SendHeartbeatMessage functional=%d\n", isFunctional != 0);
    fflush(stderr);
    return 1;
}

int SendSoftwareMessage(const char *osName, const char *osVersion, const char *osBuild,
                        const char **applicationNames, const char **applicationVersions,
                        const char **applicationBuilds, int applicationCount)
{
    int i;

    flockfile(stderr);
    fprintf(stderr, "DataStreaming: SendSoftwareMessage os=\"%s\" version=\"%s\" build=\"%s\" applications=%d",
            text(osName), text(osVersion), text(osBuild), applicationCount);
    for (i = 0; i < applicationCount; i++)
        fprintf(stderr, " [\"%s\" \"%s\" \"%s\"]", text(applicationNames[i]), text(applicationVersions[i]),
                text(applicationBuilds[i]));
    fprintf(stderr, "\n");
    fflush(stderr);
    funlockfile(stderr);
    return 1;
}
