/*
 * Covers the user cabinet's pieces: the device id built from a salt, and the refusal of license
 * tickets at the signature check. It also checks the runtime snapshot built from no context, from
 * a loader context holding a license, and from a fresh browser activation. Finally, it reads the
 * delivery manifest kept next to the plugin assembly, with fallbacks when the file is broken or
 * gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuaviBex.Abstractions;
using QuaviBex.Licensing;
using UserCabinet;
using Xunit;

namespace QuaviBex.Tests
{
    public class UserCabinetTests
    {
        [Fact]
        public void Device_id_is_stable_for_a_salt_and_changes_with_it()
        {
            var id = DeviceFingerprintProvider.BuildDeviceId("QuaviBex.Loader.Device.v1");

            Assert.Equal(id, DeviceFingerprintProvider.BuildDeviceId("QuaviBex.Loader.Device.v1"));
            Assert.NotEqual(id, DeviceFingerprintProvider.BuildDeviceId("another salt"));
            // The id is 64 lowercase hex characters, the same on every call with one salt and
            // different with another.
            Assert.Matches("^[0-9a-f]{64}$", id);
        }

        [Fact]
        public void No_ticket_passes_the_signature_check_signed_or_not()
        {
            var unsigned = new LicenseTicket { TicketId = "T-1", PlanCode = "pro" };
            var signed = new LicenseTicket { TicketId = "T-1", PlanCode = "pro", Signature = Convert.ToBase64String(new byte[256]) };

            Assert.Equal("Лицензия не подписана.", Assert.Throws<InvalidOperationException>(() => LicenseValidation.VerifySignatureOrThrow(unsigned)).Message);
            // A ticket with a signature is still refused, and the message reports that there is no
            // public key to check it with.
            Assert.Contains("нет открытого ключа", Assert.Throws<InvalidOperationException>(() => LicenseValidation.VerifySignatureOrThrow(signed)).Message);
            // A signature that is not base64 is refused with the same exception type.
            Assert.Throws<InvalidOperationException>(() => LicenseValidation.VerifySignatureOrThrow(new LicenseTicket { Signature = "не base64" }));
        }

        [Fact]
        public void Snapshot_without_a_context_shows_a_licence_that_is_not_activated()
        {
            // No context is registered for this assembly, so Load reports an inactive licence and
            // leaves expiry, channel and Revit year empty.
            var snapshot = RuntimeSnapshot.Load();

            Assert.False(snapshot.IsLicenseActivated);
            Assert.Equal("Лицензия не активирована", snapshot.BadgeText);
            Assert.Null(snapshot.LicenseExpiresAtUtc);
            Assert.Null(snapshot.UpdateChannel);
            Assert.Null(snapshot.RevitYearLabel);
        }

        [Fact]
        public void Snapshot_of_the_loaders_licence_shows_its_state()
        {
            var license = new AbstractionsTests.TestLicense { State = LicenseState.Expired, TicketId = "T-7", PlanCode = "base", MaxDevices = 2, ActiveDevices = 1, StatusMessage = "Подписка истекла" };
            // The context is registered against RuntimeSnapshot's assembly and cleared in finally,
            // so later tests again see no context.
            QuaviBexRuntime.RegisterContext(typeof(RuntimeSnapshot).Assembly, new AbstractionsTests.TestContext("user-cabinet", new AbstractionsTests.TestHost(license)));
            try
            {
                var snapshot = RuntimeSnapshot.Load();

                Assert.False(snapshot.IsLicenseActivated);
                // The expired state maps to its status label, StatusMessage becomes the hint and
                // TicketId the code.
                Assert.Equal(("Истекла", "Подписка истекла", "T-7"), (snapshot.LicenseStatus, snapshot.LicenseStatusHint, snapshot.LicenseCode));
                // The usage line shows ActiveDevices 1 out of MaxDevices 2.
                Assert.Equal("Устройств: 1 из 2", snapshot.DeviceUsage);
                Assert.Equal("Revit 2025", snapshot.RevitYearLabel);
                Assert.Equal("Канал обновлений: stable", snapshot.UpdateChannel);
            }
            finally
            {
                QuaviBexRuntime.ClearContext(typeof(RuntimeSnapshot).Assembly);
            }
        }

        [Fact]
        public void Snapshot_of_a_fresh_activation_shows_its_ticket()
        {
            var expires = new DateTimeOffset(2027, 6, 30, 0, 0, 0, TimeSpan.Zero);
            var result = new BrowserActivationResult
            {
                Ticket = new LicenseTicket { TicketId = "T-9", PlanName = "Профессиональный", MaxDevices = 3, RevitYears = new List<int> { 2025, 2024 } },
                DeviceId = "abc",
                ActiveDevices = 2,
                LicenseExpiresAtUtc = expires
            };

            // A fresh activation counts as activated even without a registered context.
            var snapshot = RuntimeSnapshot.Load(result);

            Assert.True(snapshot.IsLicenseActivated);
            // LicenseName prefixes the plan name, while PlanName carries it unchanged.
            Assert.Equal(("QuaviBex Профессиональный", "T-9", "Профессиональный"), (snapshot.LicenseName, snapshot.LicenseCode, snapshot.PlanName));
            Assert.Equal("Устройств: 2 из 3", snapshot.DeviceUsage);
            Assert.Equal("Это устройство: abc", snapshot.DeviceUsageHint);
            Assert.Equal(expires, snapshot.LicenseExpiresAtUtc);
            // The years are listed in ascending order, 2024 then 2025, though the ticket holds
            // them the other way round.
            Assert.Equal("Revit 2024, 2025", snapshot.RevitYearLabel);
        }

        [Fact]
        public void Manifest_is_read_beside_the_plugin_and_falls_back_when_missing_or_broken()
        {
            // The manifest lies beside the assembly holding App; its shipped text is kept and
            // written back in finally, so the test can break and delete the file.
            string path = Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location), "UserCabinet.manifest.json");
            string shipped = File.ReadAllText(path);
            try
            {
                var manifest = UserCabinetManifestLoader.Load();
                Assert.Equal(("Канал обновлений: stable", "Revit 2025", "Версия поставки: 1.0.0", "Дата поставки: 13.12.2026"),
                    (manifest.ChannelLabel, manifest.RevitYearLabel, manifest.VersionLabel, manifest.ManifestDateLabel));

                // A cut-off JSON object makes the loader report a damaged manifest and an unknown
                // version instead of throwing.
                File.WriteAllText(path, "{ \"channel\": ");
                var broken = UserCabinetManifestLoader.Load();
                Assert.Equal(("Манифест поставки повреждён", "Версия поставки: неизвестна"), (broken.SourceLabel, broken.VersionLabel));

                // With the file deleted, the source reads as not found and the channel as not
                // given.
                File.Delete(path);
                var missing = UserCabinetManifestLoader.Load();
                Assert.Equal(("Манифест поставки не найден", "Канал обновлений: не указан"), (missing.SourceLabel, missing.ChannelLabel));
            }
            finally
            {
                File.WriteAllText(path, shipped);
            }
        }
    }
}
