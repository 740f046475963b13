/*
 * Tests of Device. Credentials survive a JSON round trip without appearing in plain text. HTTPS
 * requests built by the private CreateRequest accept a certificate only when there are no policy
 * errors. Location parsing yields a Uri or null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security;
using Newtonsoft.Json;
using PelvoBex.Classes;
using Xunit;

namespace RenriRel48.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void CredentialsComeBackFromTheStoredJsonAndAreNotInPlainText()
        {
            var device = new Device("https://proc.example/program/Project.c3p", new Uri("https://proc.example/program/Project.c3p"), " --arg1", "", "");
            var password = new SecureString();
            foreach (char c in "s3cret!")
            {
                password.AppendChar(c);
            }
            device.UserName = "operator";
            device.SecurePassword = password;

            string json = JsonConvert.SerializeObject(new List<Device> { device });
            Device stored = JsonConvert.DeserializeObject<List<Device>>(json)[0];

            // The serialized text must contain neither the user name nor the password, yet
            // deserializing restores both.
            Assert.DoesNotContain("operator", json);
            Assert.DoesNotContain("s3cret!", json);
            Assert.Equal(device.URI, stored.URI);
            Assert.Equal("operator", stored.UserName);
            Assert.Equal("s3cret!", stored.Password);
            // The last constructor argument becomes Password exactly as given.
            Assert.Equal("pw", new Device("https://proc.example/p.c3p", new Uri("https://proc.example/p.c3p"), "", "operator", "pw").Password);
        }

        [Fact]
        public void HttpsRequestsAcceptOnlyATrustedCertificate()
        {
            var device = new Device("https://proc.example/p.c3p", new Uri("https://proc.example/p.c3p"), "", "", "");
            // CreateRequest is private, so it is reached through reflection with a URL and a
            // method name.
            MethodInfo createRequest = typeof(Device).GetMethod("CreateRequest", BindingFlags.NonPublic | BindingFlags.Instance);
            var request = (HttpWebRequest)createRequest.Invoke(device, new object[] { "https://proc.example/p.c3p", "GET" });

            // A certificate chain error makes the callback return false; no error makes it return
            // true.
            Assert.False(request.ServerCertificateValidationCallback(request, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
            Assert.True(request.ServerCertificateValidationCallback(request, null, null, SslPolicyErrors.None));
        }

        [Fact]
        public void ParseLocationStringGivesTheLinksUriOrNull()
        {
            // A trailing space in the input still yields the link's Uri.
            Assert.Equal(new Uri("https://proc.example/program/Project.c3p"), Device.ParseLocationString("https://proc.example/program/Project.c3p "));
            // An unparseable host gives null rather than an exception.
            Assert.Null(Device.ParseLocationString("http://[not-a-host"));
        }
    }
}
