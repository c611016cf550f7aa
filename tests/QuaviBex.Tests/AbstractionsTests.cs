/*
 * Checks the order of refusals from QuaviBexRuntime.TryRequirePluginAccess. The tests register a
 * context for an assembly with more and more host and license data, then read which refusal
 * message comes back. They also check that a service plug-in id gets past the execution check but
 * not the access check, and that registering again replaces a context while clearing removes it.
 * Each test uses its own dynamic assembly, so contexts registered per assembly by one test never
 * reach another. The host and license doubles deny every plug-in and feature.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using QuaviBex.Abstractions;
using Xunit;

namespace QuaviBex.Tests
{
    public class AbstractionsTests
    {
        /// <summary>
        /// Each step removes only the cause of the previous refusal, so the assertions fix the
        /// check order: context, host, plug-in id, license present, execution allowed, plug-in
        /// access.
        /// </summary>
        [Fact]
        public void Refusals_come_in_their_order()
        {
            var asm = FreshAssembly();
            Assert.Equal("Plugin runtime context was not provided by AltaFen. Start the plugin through QuaviBex loader.", Refusal(asm, "results"));

            QuaviBexRuntime.RegisterContext(asm, new TestContext("results", null));
            Assert.Equal("QuaviBex host is not available.", Refusal(asm, "results"));

            QuaviBexRuntime.RegisterContext(asm, new TestContext("results", new TestHost(null)));
            // "intersection" differs from the registered id "results", so the id check refuses
            // before the license is looked at.
            Assert.Equal("Plugin context does not match the requested plugin id.", Refusal(asm, "intersection"));
            // "RESULTS" gets past the id check and stops at the null license, so the id comparison
            // ignores case.
            Assert.Equal("License context is not available.", Refusal(asm, "RESULTS"));

            // A status message of only whitespace counts as missing, so the generic execution
            // refusal is returned instead.
            QuaviBexRuntime.RegisterContext(asm, new TestContext("results", new TestHost(new TestLicense { StatusMessage = "  " })));
            Assert.Equal("License does not allow plugin execution.", Refusal(asm, "results"));

            // A non-blank status message is returned as the refusal text unchanged.
            QuaviBexRuntime.RegisterContext(asm, new TestContext("results", new TestHost(new TestLicense { StatusMessage = "Подписка истекла" })));
            Assert.Equal("Подписка истекла", Refusal(asm, "results"));

            // Execution is now allowed, but TestHost.HasPluginAccess always returns false, so only
            // the final access check can refuse.
            QuaviBexRuntime.RegisterContext(asm, new TestContext("results", new TestHost(new TestLicense { AllowsPluginExecution = true })));
            Assert.Equal("The current license does not include access to this plugin.", Refusal(asm, "results"));
        }

        [Fact]
        public void User_cabinet_passes_the_execution_check_but_not_the_access_check()
        {
            var asm = FreshAssembly();
            // The license refuses execution with its own message, yet the answer below is the
            // access refusal, so for this id the execution check is passed over.
            QuaviBexRuntime.RegisterContext(asm, new TestContext("user-cabinet", new TestHost(new TestLicense { StatusMessage = "Лицензия не активирована" })));

            Assert.Equal("The current license does not include access to this plugin.", Refusal(asm, "user-cabinet"));
            // The padded, mixed-case id still matches, so the service-id lookup trims the id and
            // ignores case.
            Assert.True(QuaviBexRuntime.IsServicePlugin(" User-Cabinet "));
        }

        [Fact]
        public void Registering_again_replaces_the_context_and_clearing_removes_it()
        {
            var asm = FreshAssembly();
            var first = new TestContext("results", null);
            var second = new TestContext("results", null);
            QuaviBexRuntime.RegisterContext(asm, first);
            // A second registration for the same assembly must replace the first rather than be
            // rejected or ignored.
            QuaviBexRuntime.RegisterContext(asm, second);

            Assert.True(QuaviBexRuntime.TryGetContext(asm, out var found));
            Assert.Same(second, found);
            Assert.Same(second, QuaviBexRuntime.GetRequiredContext(asm));

            // After clearing, TryGetContext reports false and GetRequiredContext throws
            // InvalidOperationException.
            QuaviBexRuntime.ClearContext(asm);
            Assert.False(QuaviBexRuntime.TryGetContext(asm, out _));
            Assert.Throws<InvalidOperationException>(() => QuaviBexRuntime.GetRequiredContext(asm));
        }

        /// <summary>
        /// Asserts that access is denied and returns the refusal text; the context that comes out
        /// is discarded.
        /// </summary>
        private static string Refusal(Assembly asm, string pluginId)
        {
            Assert.False(QuaviBexRuntime.TryRequirePluginAccess(asm, pluginId, out _, out var error));
            return error;
        }

        /// <summary>A dynamic assembly of its own, so no other test's context is seen.</summary>
        private static Assembly FreshAssembly() =>
            AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Plugin" + Guid.NewGuid().ToString("N")), AssemblyBuilderAccess.Run);

        /// <summary>
        /// A context whose plug-in id and host are fixed by the test; the directory is empty and
        /// the start time is read fresh on each access.
        /// </summary>
        internal sealed class TestContext : IPluginRuntimeContext
        {
            public TestContext(string pluginId, IQuaviBexHost host) { PluginId = pluginId; Host = host; }
            public string PluginId { get; }
            public string PluginDirectory => string.Empty;
            public IQuaviBexHost Host { get; }
            public DateTimeOffset StartedAtUtc => DateTimeOffset.UtcNow;
        }

        /// <summary>A host that grants no plug-in.</summary>
        internal sealed class TestHost : IQuaviBexHost
        {
            /// <summary>
            /// The license is whatever the test passes, including null to reach the missing-license
            /// refusal.
            /// </summary>
            public TestHost(ILicenseContext license) { License = license; }
            public string RootDir => string.Empty;
            public int RevitYear => 2025;
            public string Channel => "stable";
            public ILicenseContext License { get; }
            public bool HasPluginAccess(string pluginId) => false;
            public bool HasFeature(string featureId) => false;
        }

        /// <summary>
        /// Every member is settable with default values, so AllowsPluginExecution starts false and
        /// a license given only a StatusMessage refuses execution; its own access answers are
        /// always false.
        /// </summary>
        internal sealed class TestLicense : ILicenseContext
        {
            public LicenseState State { get; set; }
            public bool AllowsPluginExecution { get; set; }
            public bool IsInGracePeriod { get; set; }
            public string StatusCode { get; set; }
            public string StatusMessage { get; set; }
            public string TicketId { get; set; }
            public string UserId { get; set; }
            public string Email { get; set; }
            public string PlanCode { get; set; }
            public string DeviceId { get; set; }
            public int? ActiveDevices { get; set; }
            public int MaxDevices { get; set; }
            public DateTimeOffset? IssuedAtUtc { get; set; }
            public DateTimeOffset? ExpiresAtUtc { get; set; }
            public DateTimeOffset? GraceUntilUtc { get; set; }
            public DateTimeOffset? SubscriptionExpiresAtUtc { get; set; }
            public DateTimeOffset? SubscriptionGraceUntilUtc { get; set; }
            public IReadOnlyCollection<int> RevitYears { get; set; } = Array.Empty<int>();
            public IReadOnlyCollection<string> Plugins { get; set; } = Array.Empty<string>();
            public IReadOnlyCollection<string> Features { get; set; } = Array.Empty<string>();
            public bool HasPluginAccess(string pluginId) => false;
            public bool HasFeature(string featureId) => false;
        }
    }
}
