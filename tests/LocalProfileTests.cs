/*
 * Tests LocalProfile against a temporary LOCALAPPDATA. The static constructor points the variable
 * at a new temp folder and creates its GardeTo subfolder before any test runs. The tests check the
 * order of sources for the server address and the checks on it. They also check that a remembered
 * token loads only for its endpoint, not after damage or clearing, and that the device id stays
 * the same.
 */
using System;
using System.IO;
using Xunit;

namespace GardeTo.Tests;

// One class, so that the tests that change the environment never run at the same time.
public sealed class LocalProfileTests
{
    private static readonly string Folder;

    static LocalProfileTests()
    {
        var profile = Directory.CreateTempSubdirectory().FullName;
        // Set before any LocalProfile call in this class, so the server.txt and session.dat the
        // tests use sit in the temp folder.
        Environment.SetEnvironmentVariable("LOCALAPPDATA", profile);
        Folder = Path.Combine(profile, "GardeTo");
        Directory.CreateDirectory(Folder);
    }

    [Fact]
    public void EndpointComesFromTheVariableThenServerTxtThenLoopbackAndIsChecked()
    {
        var serverTxt = Path.Combine(Folder, "server.txt");
        try
        {
            File.WriteAllText(serverTxt, "http://localhost:6000\n");
            // With both set, the variable wins, and its doubled trailing slash comes back as one.
            Environment.SetEnvironmentVariable("GARVETRO_API_URL", "https://launcher.example/v1//");
            Assert.Equal("https://launcher.example/v1/", LocalProfile.GetEndpoint().AbsoluteUri);
            Environment.SetEnvironmentVariable("GARVETRO_API_URL", null);
            // Without the variable, server.txt is used, without its trailing newline.
            Assert.Equal("http://localhost:6000/", LocalProfile.GetEndpoint().AbsoluteUri);
            File.Delete(serverTxt);
            // With neither source, the fallback is loopback port 5189.
            Assert.Equal("http://127.0.0.1:5189/", LocalProfile.GetEndpoint().AbsoluteUri);
            foreach (var invalid in new[]
                { "http://launcher.example", "https://launcher.example/?a=1", "https://anna:pw@launcher.example" })
            {
                Environment.SetEnvironmentVariable("GARVETRO_API_URL", invalid);
                Assert.Throws<InvalidDataException>(LocalProfile.GetEndpoint);
            }
        }
        finally
        {
            // Runs even after a failed assertion, so other tests see no leftover variable or file.
            Environment.SetEnvironmentVariable("GARVETRO_API_URL", null);
            File.Delete(serverTxt);
        }
    }

    [Fact]
    public void RememberedTokenLoadsOnlyForItsEndpointAndNotWhenDamagedOrCleared()
    {
        var endpoint = new Uri("https://launcher.example/");
        LocalProfile.SaveToken(endpoint, "token-1");
        Assert.Equal("token-1", LocalProfile.LoadToken(endpoint));
        // Same saved token, other endpoint: the load must give null.
        Assert.Null(LocalProfile.LoadToken(new Uri("https://other.example/")));

        var sessionFile = Path.Combine(Folder, "session.dat");
        var bytes = File.ReadAllBytes(sessionFile);
        // Flipping one bit of the last byte must make the load give null rather than throw.
        bytes[^1] ^= 1;
        File.WriteAllBytes(sessionFile, bytes);
        Assert.Null(LocalProfile.LoadToken(endpoint));

        LocalProfile.SaveToken(endpoint, "token-2");
        // A clear right after a save must leave nothing to load.
        LocalProfile.ClearToken();
        Assert.Null(LocalProfile.LoadToken(endpoint));
    }

    [Fact]
    public void DeviceIdStaysTheSame()
    {
        Assert.Equal(LocalProfile.GetDeviceId(), LocalProfile.GetDeviceId());
    }
}
