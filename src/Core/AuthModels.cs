/*
 * Serializable data shapes for the account, licensing, organisation, kiosk, certificate, course
 * and version-check payloads, plus the request, response, error and login-callback types used
 * around HTTP calls. None of these types holds logic; they are plain fields that a serializer
 * fills or reads, so field names and types are the contract with that data. Most payload fields
 * use lower camel case while the client-side types use Pascal case, and dates stay as raw strings
 * everywhere except VDSTokens.ExpiresAt.
 */
using System;
using System.Collections.Generic;
using WeldaRel.Core;

namespace WeldaRel.Core {
[Serializable] public class VDSUserProfile { public string Id, Email, Name; public VDSCapabilities Capabilities; public int PlaytimeSeconds; public List<VDSAchievement> Achievements; }
/// <summary>
/// Account-wide flags sit beside the per-product map and the organisation list, so access can be
/// checked at either level. Nothing here keeps them consistent with each other.
/// </summary>
[Serializable] public class VDSCapabilities { public string subscriptionStatus; public int trialDaysLeft; public bool isTrialActive; public bool isIncludedLicenseActive; public int includedLicenseDaysLeft; public string includedLicenseEndsAt; public bool canAccessPro; public Dictionary<string,ProductSubscription> productSubscriptions; public bool canAccessProduct; public string targetProduct; public List<OrgAccess> orgAccess; public int activeSessions; public List<string> purchases; }
[Serializable] public class ProductSubscription { public string status; public int trialDaysLeft; public bool isActive; public bool isTrialActive; public bool isIncludedLicenseActive; public int includedLicenseDaysLeft; public string includedLicenseEndsAt; public bool canAccess; public string trialEndsAt; }
/// <summary>
/// namedUserLimit is nullable, so a missing limit stays distinct from a limit of zero. Every other
/// number here falls back to zero when absent.
/// </summary>
[Serializable] public class OrgAccess { public string orgId, name, role, plan; public System.Collections.Generic.List<string> products; public int stationSeatCount; public int? namedUserLimit; public string accessStatus, trialEndsAt, includedLicenseEndsAt; public int includedLicenseDaysLeft; public bool isIncludedLicenseActive; }

[Serializable] public class OrganisationLearner { public string userId, name, email; }
[Serializable] public class KioskJoinSession { public string code, orgId, orgName, joinUrl, qrPngBase64, expiresAt; }
[Serializable] public class KioskJoinStatus { public string status, expiresAt; public OrganisationLearner learner; }
[Serializable] public class CertificateData { public string certId, userId, assessmentId, templateId, courseName, studentName, issuedAt; public bool revoked; }
/// <summary>
/// The progress counters and the modules list are separate fields. Nothing in this type recomputes
/// progressPercent from completedModules and totalModules.
/// </summary>
[Serializable] public class CourseAssignment { public string assignmentId, courseId, courseName, orgId, productId, assignedBy, status, assignedAt, completedAt, dueAt, instructions; public int progressPercent, completedModules, totalModules; public System.Collections.Generic.List<CourseModuleState> modules; public FireRoadRoute fireRoadRoute; }
[Serializable] public class FireRoadRoute { public string name; public double startLat, startLon, endLat, endLon; }
[Serializable] public class CourseModuleState { public string moduleId,name,description,state,lastAttempt; public int position,bestScore,maxScore,attempts; public bool passed; }

[Serializable]
public class VDSAchievement {
    public string id;
    public string name;
    public string description;
    public string icon;
    public string unlockedAt;
    /// <summary>
    /// Stored as a float with no range enforced here.
    /// </summary>
    public float  progress;
}

[Serializable]
public class VDSTokens {
    public string   IdToken;
    public string   AccessToken;
    public string   RefreshToken;
    /// <summary>
    /// Unlike the string timestamps in the payload types, this is an absolute DateTime.
    /// LoginCallbackResult carries a relative ExpiresIn instead.
    /// </summary>
    public DateTime ExpiresAt;
}

[Serializable]
public class VDSVersionResponse {
    /// <summary>
    /// Both latestVersion and version are declared, and no code in this type picks between them.
    /// </summary>
    public string latestVersion;
    public string version;
    public string minVersion;
    public string downloadUrl;
    public string releaseNotes;
    public bool   mandatory;
}

[Serializable]
public class VDSUpdateInfo {
    /// <summary>
    /// Derived client-side result, kept apart from VDSVersionResponse, which mirrors the raw reply.
    /// </summary>
    public bool   IsUpdateAvailable;
    public bool   IsMandatory;
    public string CurrentVersion;
    public string LatestVersion;
    public string MinVersion;
    public string DownloadUrl;
    public string ReleaseNotes;
}
}

namespace WeldaRel.Core {
    // ---------------------------------------------------------------------------
    // ApiRequest
    // ---------------------------------------------------------------------------

    public class ApiRequest
    {
        /// <summary>
        /// Headers and Body stay null unless set. Method defaults to GET and Url to an empty
        /// string.
        /// </summary>
        public Dictionary<string, string> Headers;
        public string Body;
        public string Method = "GET";
        public string Url    = "";
    }

    // ---------------------------------------------------------------------------
    // ApiResponse
    // ---------------------------------------------------------------------------

    public class ApiResponse
    {
        public int    StatusCode;
        public string Body;
        /// <summary>
        /// Error is a separate field from Body, so a response can carry a status code and text
        /// alongside a failure description.
        /// </summary>
        public string Error;
    }

    // ---------------------------------------------------------------------------
    // ApiException
    // ---------------------------------------------------------------------------

    public class ApiException : Exception
    {
        /// <summary>
        /// The status and raw body are kept so callers can inspect the failure beyond the message
        /// passed to Exception.
        /// </summary>
        public int    StatusCode   { get; }
        public string ResponseBody { get; }

        public ApiException(string message, int statusCode, string responseBody)
            : base(message)
        {
            StatusCode   = statusCode;
            ResponseBody = responseBody;
        }
    }

    // ---------------------------------------------------------------------------
    // LoginCallbackResult
    // ---------------------------------------------------------------------------

    public class LoginCallbackResult
    {
        public bool   Success;
        public string IdToken;
        public string AccessToken;
        public string RefreshToken;
        /// <summary>
        /// Relative lifetime as received. The callback server fills in 3600 when the value is
        /// missing or unparsable.
        /// </summary>
        public int    ExpiresIn;
        public string Error;
    }

}
