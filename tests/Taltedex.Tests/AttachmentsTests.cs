/*
 * Exercises attachments end to end, with a gateway and a signed-in client per test. In the first
 * test, files written to a temp folder are picked into a chat's draft through AttachmentCenter and
 * sent with a prompt. The image is then fetched back through MediaStore when the chat is opened
 * again. A second test calls the center's Stager directly with an empty file name and checks the
 * AttachmentUploadException that the gateway's refusal turns into. Each test owns its gateway and
 * client through await using, so nothing carries over between them.
 */
using Taltedex.Core.Attachments;
using Taltedex.Core.Model;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 7: files and images picked into a draft, uploaded to the gateway, sent, and read back from history.</summary>
public sealed class AttachmentsTests
{
    /// <summary>A 1×1 PNG.</summary>
    static readonly byte[] Dot = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    [Fact]
    public async Task PickedFilesUploadAndTheSentImageComesBackFromTheGateway()
    {
        await using var gw = await GatewayFixture.StartAsync();
        var id = gw.AddSession("default", "Chat");
        await using var client = await Signed.InAsync(gw.Url);
        var chat = client.OpenChat("default", id, "Chat");
        await chat.OpenAsync();
        var center = AttachmentCenter.For(client, Signed.TempDir());
        var picked = Signed.TempDir();
        File.WriteAllBytes(Path.Combine(picked, "dot.png"), Dot);
        File.WriteAllText(Path.Combine(picked, "notes.txt"), "three short lines");

        // The test requires AddPicksAsync to return an empty result for these two existing files
        // before it sends. Each pick carries the full path, the name shown and where it was picked
        // from.
        Assert.Empty(await center.AddPicksAsync(chat.DraftScope, "default",
            [new(Path.Combine(picked, "dot.png"), "dot.png", PickSource.Files), new(Path.Combine(picked, "notes.txt"), "notes.txt", PickSource.Files)]));
        // Sent at once: the send waits for the uploads.
        await chat.SendAsync("what are these", center.GetDraft(chat.DraftScope).Attachments, center);
        // The wait matches "Images: dot.png" in the last message, so it also checks that the sent
        // turn carried the image under its picked name.
        await Signed.Until(() => !chat.Busy && chat.Messages[^1].Text.Contains("Images: dot.png"), "the reply");

        // Another device opens the chat: the image comes back from the gateway as it was sent.
        var reopened = client.OpenChat("default", id, "Chat");
        await reopened.OpenAsync();
        // Single with IsImage requires exactly one image attachment in the first message; the text
        // file is checked separately below.
        var image = reopened.Messages[0].Parts.OfType<AttachmentPart>().Single(p => p.Attachment.IsImage).Attachment;
        // MediaStore downloads into a fresh temp folder and returns a local path, which is then
        // compared byte for byte with the picked file.
        var local = await new MediaStore(client.Session, Signed.TempDir()).ImageAsync(image, "default", id);
        Assert.Equal(Dot, File.ReadAllBytes(local));
        Assert.Contains(reopened.Messages[0].Parts.OfType<AttachmentPart>(), p => p.Attachment.Name == "notes.txt");
    }

    [Fact]
    public async Task AnUploadWithoutAFileNameIsRefusedWithTheGatewaysReason()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var file = Path.Combine(Signed.TempDir(), "dot.png");
        File.WriteAllBytes(file, Dot);
        var stager = AttachmentCenter.For(client, Signed.TempDir()).Stager;

        // With an empty name, StageAsync is expected to throw rather than return a staged upload.
        var refused = await Assert.ThrowsAsync<AttachmentUploadException>(() => stager.StageAsync(file, "", "default", null, default));
        // Kind Final together with the exact message pins both the category of the refusal and the
        // wording quoted around the empty name.
        Assert.Equal(AttachmentUploadException.Kinds.Final, refused.Kind);
        Assert.Equal("Your gateway refused “”: The upload has no file name.", refused.Message);
    }
}
