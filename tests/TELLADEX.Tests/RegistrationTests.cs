/*
 * Tests trial and code handling in Registration against the registry key of the app name
 * RegistrationTests. xUnit builds a new instance for each test, so the constructor clears that key
 * before every test. WriteTrial stores a chosen expiry directly, which lets a test reach states
 * that InitTrialVersion cannot produce, such as a trial already past.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace TELLADEX.Tests
{
    public class RegistrationTests
    {
        private const string App = "RegistrationTests";
        private readonly Registration registration = new Registration(App);

        public RegistrationTests()
        {
            TestRegistry.Clear(App);
        }

        // Writes the trial the way InitTrialVersion does, with the given expiry.
        private static void WriteTrial(DateTime expiresOn)
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Fabrikam Tools\" + App);
            key.SetValue("RegCode", "TRIAL");
            // AppData holds "TRIAL" followed by the expiry's ticks, encrypted with the password
            // "x" plus the app name.
            key.SetValue("AppData", new SymmetricEncryption("x" + App).Encrypt("TRIAL" + expiresOn.Ticks));
            key.Close();
        }

        [Fact]
        public void InitTrialVersionStartsA30DayTrial()
        {
            registration.InitTrialVersion();

            DateTime expiresOn = registration.GetTrialExpiresOn();
            Assert.True(registration.IsTrialVersion());
            // The expiry is read after the call, so it falls between one minute short of thirty
            // days from now and thirty days from now.
            Assert.InRange(expiresOn, DateTime.Now.AddDays(30).AddMinutes(-1), DateTime.Now.AddDays(30));
            Assert.False(registration.IsTrialExpired());
            // The stored TRIAL marker is not reported as a registration code.
            Assert.Equal("", registration.GetRegCode());
            Assert.Equal("TRIAL VERSION expires on " + expiresOn.ToShortDateString(), registration.GetRegistrationMessage());

            // A second Registration for the same app does not move the expiry, so calling again
            // cannot extend a trial.
            new Registration(App).InitTrialVersion();
            Assert.Equal(expiresOn, registration.GetTrialExpiresOn());
        }

        [Fact]
        public void WithoutAKeyTheTrialCountsAsExpired()
        {
            // With no key at all the app is neither on trial nor registered, and counts as
            // expired.
            Assert.False(registration.IsTrialVersion());
            Assert.True(registration.IsTrialExpired());
            Assert.Equal("An invalid registration code has been entered.", registration.GetRegistrationMessage());
        }

        [Fact]
        public void APastExpiryExpiresTheTrialAndAFarOneIsRefused()
        {
            WriteTrial(DateTime.Now.AddDays(-2));
            Assert.True(registration.IsTrialExpired());
            Assert.Equal("The trial version has expired.", registration.GetRegistrationMessage());

            // 41 days is further out than any trial started now could reach, so IsTrialExpired
            // throws rather than returning false.
            WriteTrial(DateTime.Now.AddDays(41));
            ApplicationException e = Assert.Throws<ApplicationException>(() => registration.IsTrialExpired());
            Assert.StartsWith("Invalid expiration date", e.Message);
        }

        [Fact]
        public void RegCodeIsValidRejectsShortAndWrongCodes()
        {
            // Too short, wrong, and null codes all give false without throwing.
            Assert.False(registration.RegCodeIsValid("ABCD-EFG"));
            Assert.False(registration.RegCodeIsValid("ABCDEFGH-ABCDEFGH"));
            Assert.False(registration.RegCodeIsValid(null));

            registration.InitTrialVersion();
            // The overload with no argument checks the stored code, and during a trial there is
            // none.
            Assert.False(registration.RegCodeIsValid());
        }

        [Fact]
        public void RegisterRefusesAnInvalidCodeAndStoresNothing()
        {
            ApplicationException e = Assert.Throws<ApplicationException>(() => registration.Register("ABCDEFGH-ABCDEFGH"));
            Assert.Equal("Invalid registration code", e.Message);
            // The refused code leaves not even an empty app key behind.
            Assert.Null(TestRegistry.OpenAppKey(App));
        }
    }
}
