using Cyrifen.Core.Errors;
using Cyrifen.Core.Ftp;

namespace Cyrifen.Core.Tests;

/// <summary>FTP file work against a real pyftpdlib server.</summary>
public sealed class FtpTests(FtpFixture ftp) : IClassFixture<FtpFixture>
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task BrowsesUploadsDownloadsRenamesAndDeletes(bool passive)
    {
        using var rt = Env.Runtime();
        ftp.Log.Clear();
        var id = await rt.Ftp.OpenAsync(new FtpConnectRequest { Host = "127.0.0.1", Port = ftp.Port, Username = FtpFixture.User, Password = FtpFixture.Password, Passive = passive });
        var dir = "/d" + Guid.NewGuid().ToString("N");
        await rt.Ftp.MkdirAsync(id, dir, default);
        var local = Path.Combine(Env.TempDir(), "a.txt");
        File.WriteAllText(local, "hello over ftp");
        await rt.Ftp.UploadAsync(id, local, dir + "/a.txt", null, default);

        var entry = Assert.Single(await rt.Ftp.ListAsync(id, dir));
        Assert.Equal(("a.txt", 14L, false), (entry.Name, entry.Length, entry.IsDirectory));
        var back = Path.Combine(Env.TempDir(), "b.txt");
        File.WriteAllText(back, "stale");
        await rt.Ftp.DownloadAsync(id, dir + "/a.txt", back, null, default);
        Assert.Equal("hello over ftp", File.ReadAllText(back));
        await Env.Until(() => ftp.Log.Any(l => l.Contains(passive ? "<- PASV" : "<- PORT")));

        await rt.Ftp.RenameAsync(id, dir + "/a.txt", dir + "/c.txt", default);
        Assert.True(File.Exists(Path.Combine(ftp.Root, dir[1..], "c.txt")));
        await rt.Ftp.DeleteFileAsync(id, dir + "/c.txt", default);
        await rt.Ftp.DeleteDirAsync(id, dir, default);
        Assert.False(Directory.Exists(Path.Combine(ftp.Root, dir[1..])));

        await rt.Ftp.CloseAsync(id);
        var closed = await Assert.ThrowsAsync<CyrifenException>(() => rt.Ftp.ListAsync(id, "/"));
        Assert.Equal("ftp.closed", closed.Error.Code);
    }

    [Fact]
    public async Task WrongPasswordGivesFtpAuth()
    {
        using var rt = Env.Runtime();
        var e = await Assert.ThrowsAsync<CyrifenException>(() => rt.Ftp.OpenAsync(new FtpConnectRequest { Host = "127.0.0.1", Port = ftp.Port, Username = FtpFixture.User, Password = "wrong" }));
        Assert.Equal("ftp.auth", e.Error.Code);
    }
}
