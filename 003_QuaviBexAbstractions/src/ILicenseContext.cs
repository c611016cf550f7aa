/*
 * Describes the license status and entitlements that a host exposes to plugins: an enum of license
 * outcomes plus a read-only interface carrying state, identity, device counts, dates and granted
 * years, plugins and features. Only the shape is defined here; how State relates to
 * AllowsPluginExecution is left to implementers. QuaviBexRuntime reads AllowsPluginExecution and
 * StatusMessage before it lets a plugin run.
 */
using System;
using System.Collections.Generic;

namespace QuaviBex.Abstractions
{
    public enum LicenseState
    {
        /// <summary>
        /// Unknown is the zero value, so a default LicenseState reads as Unknown.
        /// </summary>
        Unknown = 0,
        Active,
        Grace,
        TicketMissing,
        InvalidSignature,
        DeviceMismatch,
        RevitYearNotAllowed,
        Expired,
        PluginDenied,
        Revoked,
        Error,
        TrialExpired
    }

    public interface ILicenseContext
    {
        LicenseState State { get; }
        bool AllowsPluginExecution { get; }
        bool IsInGracePeriod { get; }

        string? StatusCode { get; }
        string? StatusMessage { get; }
        string? TicketId { get; }
        string? UserId { get; }
        string? Email { get; }
        string? PlanCode { get; }
        string? DeviceId { get; }

        int? ActiveDevices { get; }
        int MaxDevices { get; }

        DateTimeOffset? IssuedAtUtc { get; }
        DateTimeOffset? ExpiresAtUtc { get; }
        DateTimeOffset? GraceUntilUtc { get; }
        DateTimeOffset? SubscriptionExpiresAtUtc { get; }
        DateTimeOffset? SubscriptionGraceUntilUtc { get; }

        IReadOnlyCollection<int> RevitYears { get; }
        IReadOnlyCollection<string> Plugins { get; }
        IReadOnlyCollection<string> Features { get; }

        bool HasPluginAccess(string pluginId);
        bool HasFeature(string featureId);
    }
}
