using System.Text;
using Fast.Shared;
using Fast.Shared.Logic.FileService;
using Microsoft.AspNetCore.Http;

namespace Fast.Tests;

/// <summary>
/// FileService as the program builds it (new FileService(new FileServiceConfig(contentRoot)), the
/// settings' "FileService" section bound in), on local folders (local = true) and on SharePoint
/// through stubs/graph (local = false), which test.sh starts on 127.0.0.1:5101.
/// </summary>
[Collection("Database")]
public class FileServiceTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "fast_files_" + Guid.NewGuid().ToString("N")[..8]);
    private readonly string folder = "Docs" + Guid.NewGuid().ToString("N")[..8];
    private const string Guid1 = "AB12C3D4-0000-4000-8000-000000000001.pdf";
    private const string Ticket = "Confirm - GAS12345.docx";

    public FileServiceTests(DatabaseFixture fixture)
    {
        fixture.Reset();
        _ = fixture.Factory.Services; // the program's start has read the settings
    }

    public void Dispose()
    {
        ProgramShared.UseLocalFiles = true;
        if (Directory.Exists(root))
            Directory.Delete(root, true);
    }

    private FileService Create(bool local, Action<FileServiceConfig>? change = null)
    {
        ProgramShared.UseLocalFiles = local;
        var config = new FileServiceConfig(root);
        change?.Invoke(config);
        return new FileService(config);
    }

    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    [Theory, InlineData(true), InlineData(false)]
    public async Task WriteReadExistsListDelete_PutsGuidAndTicketNamesInShardFolders(bool local)
    {
        var files = Create(local);
        await files.WriteAllBytesAsync(folder, Guid1, Bytes("guid"));
        files.WriteAllBytes(folder, Ticket, Bytes("ticket"));
        await files.WriteAllBytesAsync(folder, "plain.txt", Bytes("plain"));

        Assert.True(await files.FileExistsAsync(folder, Guid1));
        Assert.False(files.FileExists(folder, Guid1, useSharding: false));
        Assert.Equal("ticket", Encoding.UTF8.GetString(files.ReadAllBytes(folder, Ticket)));
        Assert.Equal(["12000-12999", "ab"], (await files.GetDirectoriesAsync(folder)).Order());
        Assert.Equal([Guid1], await files.GetFilesAsync(folder, "ab"));
        Assert.Equal(["plain.txt"], await files.GetFilesAsync(folder));
        var infos = await files.GetFilesWithInfoAsync(folder, null, "*.docx", recursive: true);
        var info = Assert.Single(infos);
        Assert.Equal((Ticket, 6L), (info.Name, info.Size));
        if (local)
            Assert.True(File.Exists(Path.Combine(root, folder, "ab", Guid1)));
        else
            Assert.EndsWith($"/{folder}/12000-12999/{Uri.EscapeDataString(Ticket)}", info.WebUrl);

        Assert.True(await files.DeleteFileAsync(folder, Guid1));
        Assert.False(await files.FileExistsAsync(folder, Guid1));
        Assert.False(files.DeleteFile(folder, Guid1));
    }

    [Theory, InlineData(true), InlineData(false)]
    public async Task CopyAndMove_ToAnotherFolder_RefuseAnExistingTargetUnlessOverwrite(bool local)
    {
        var files = Create(local);
        string other = folder + "Out";
        await files.WriteAllBytesAsync(folder, Guid1, Bytes("v1"));

        await files.CopyFileAsync(folder, Guid1, other, Ticket);
        Assert.Equal("v1", Encoding.UTF8.GetString(await files.ReadAllBytesAsync(other, Ticket)));
        await Assert.ThrowsAsync<FileServiceFileExistsException>(() => files.CopyFileAsync(folder, Guid1, other, Ticket));

        await files.WriteAllBytesAsync(folder, Guid1, Bytes("v2"));
        await files.MoveFileAsync(folder, Guid1, other, Ticket, overwrite: true);
        Assert.False(await files.FileExistsAsync(folder, Guid1));
        Assert.Equal("v2", Encoding.UTF8.GetString(await files.ReadAllBytesAsync(other, Ticket)));
        await Assert.ThrowsAsync<FileServiceFileNotFoundException>(() => files.MoveFileAsync(folder, Guid1, other, "x.pdf"));
    }

    [Theory, InlineData(true), InlineData(false)]
    public async Task UploadFormFileThenDownload(bool local)
    {
        var files = Create(local);
        using var stream = new MemoryStream(Bytes("uploaded"));
        var form = new FormFile(stream, 0, stream.Length, "file", "x.pdf");

        Assert.Equal(Guid1, await files.UploadFileAsync(folder, Guid1, form));
        Assert.Null(await files.UploadFileAsync(folder, "empty.pdf", new FormFile(stream, 0, 0, "file", "e.pdf")));

        using var download = await files.DownloadFileAsync(folder, Guid1);
        Assert.True(download.Success);
        Assert.Equal(8, download.Size);
        Assert.Equal("uploaded", await new StreamReader(download.Stream).ReadToEndAsync());
        using var missing = await files.DownloadFileAsync(folder, "none.pdf");
        Assert.False(missing.Success);
    }

    [Theory, InlineData(true), InlineData(false)]
    public async Task MissingFileThrowsNotFound_AndAPathOutsideTheFolderIsRefused(bool local)
    {
        var files = Create(local);
        await Assert.ThrowsAsync<FileServiceFileNotFoundException>(() => files.ReadAllBytesAsync(folder, "none.pdf"));
        Assert.Null(await files.GetFileInfoAsync(folder, "none.pdf"));
        Assert.Throws<UnauthorizedAccessException>(() => files.ReadAllBytes(folder, "../secret.txt"));
        await Assert.ThrowsAsync<FileServiceAccessDeniedException>(() => files.WriteAllBytesAsync(folder, "../../x.txt", Bytes("x"), false));
        Assert.Throws<UnauthorizedAccessException>(() => files.DirectoryExists(folder, "../other"));
    }

    [Fact]
    public async Task SharePoint_FileAboveSimpleUploadSizeGoesThroughUploadSession()
    {
        // The stand-in refuses simple uploads above 4 MiB, as MaxSimpleUploadSize expects.
        var files = Create(false, c => c.SharePoint.UploadChunkSize = 320 * 1024 * 3);
        var big = new byte[4 * 1024 * 1024 + 5000];
        new Random(1).NextBytes(big);

        await files.WriteStreamAsync(folder, Guid1, new MemoryStream(big));

        Assert.Equal(big, await files.ReadAllBytesAsync(folder, Guid1));
        Assert.Equal(big.Length, (await files.GetFileInfoAsync(folder, Guid1))!.Size);
    }

    [Fact]
    public async Task SharePoint_WrongClientSecretIsAccessDenied()
    {
        var files = Create(false, c => c.SharePoint.ClientSecret = "wrong");
        await Assert.ThrowsAsync<FileServiceAccessDeniedException>(() => files.ReadAllBytesAsync(folder, Guid1));
    }

    [Theory]
    [InlineData("AB12C3D4-0000-4000-8000-000000000001.pdf", "ab")]
    [InlineData("ab12c3d4000040008000000000000001", "ab")]
    [InlineData("Confirm - GAS12345.docx", "12000-12999")]
    [InlineData("Confirm-OPT999.pdf", "0-999")]
    [InlineData("Deal - GAS12345 - CTR2500.pdf", "2000-2999")]
    [InlineData("Deal - gas12345.pdf", "")]
    [InlineData("Deal - GAS99999999999.pdf", "")]
    [InlineData("GAS12345.pdf", "")]
    [InlineData("plain.pdf", "")]
    public void ShardFolder_FollowsGuidAndTicketRules(string fileName, string shard)
    {
        var strategy = new DefaultShardingStrategy();
        Assert.Equal(shard, strategy.GetShardFolderName(fileName));
        Assert.Equal(Path.Combine("base", shard, fileName), strategy.GetShardedPath("base", fileName));
        Assert.Equal("", new NoShardingStrategy().GetShardFolderName(fileName));
    }

    [Fact]
    public void CombineSharePointPaths_DropsBlankSegmentsAndEdgeSlashes()
    {
        Assert.Equal("Docs/ab/x.pdf", ShardingExtensions.CombineSharePointPaths("/Docs/", "", "ab", "x.pdf"));
        Assert.Equal("Docs/x.pdf", ShardingExtensions.CombineSharePointPaths("Docs", " ", "x.pdf"));
    }
}
