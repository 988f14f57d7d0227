/*
 * Checks that questions the gateway raises during a turn reach a chat through a Questions link,
 * and that answering them lets the turn finish. The link is bound to the chat's runtime through
 * the RuntimeBound event, so prompts for that runtime appear in link.Prompts. The second test
 * keeps a question open while a second client signs in. The second chat's snapshot replays the
 * question, the answer given there finishes the turn on the first client, and the first client's
 * waiting list then empties.
 */
using Taltedex.Core.Questions;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 8: the gateway's questions during a turn (approvals, clarify, sudo, secrets, vault), answered in the chat.</summary>
public sealed class QuestionsTests
{
    [Fact]
    public async Task EachQuestionIsShownInItsChatAndTheTurnGoesOnWithTheAnswer()
    {
        await using var gw = await GatewayFixture.StartAsync();
        var id = gw.AddSession("default", "Chat");
        await using var client = await Signed.InAsync(gw.Url);
        var chat = client.OpenChat("default", id, "Chat");
        using var link = client.Questions.Link("default");
        // Subscribing before OpenAsync makes sure the handler is attached before the chat can
        // raise RuntimeBound.
        chat.RuntimeBound += runtime => link.Bind(runtime, chat.StoredId);
        await chat.OpenAsync();
        // A reply counts as done only when the chat is idle and its last message ends with the
        // expected words, so a reply still in progress does not satisfy the wait.
        async Task Replied(string words) =>
            await Signed.Until(() => !chat.Busy && chat.Messages[^1].Text.EndsWith(words), words);

        await chat.SendAsync("approve the deploy");
        await Signed.Until(() => link.Prompts.Approvals.Count == 1, "the approval");
        await link.AnswerApprovalAsync(link.Prompts.Approvals[0].Id, ApprovalChoice.Once);
        await Replied("Approved (once); the command ran.");

        await chat.SendAsync("clarify which file");
        await Signed.Until(() => link.Prompts.Clarify is not null, "the clarify");
        var clarify = link.Prompts.Clarify!;
        // The answer pairs the first question's id with its second choice, which the reply echoes
        // back as "the second".
        await link.SendClarifyAsync(clarify.Id, [(clarify.Questions[0].Qid, clarify.Questions[0].Choices[1])]);
        await Replied("You chose: the second.");

        await chat.SendAsync("vault code for example.com");
        await Signed.Until(() => link.Prompts.Values.Count == 1, "the code prompt");
        var code = link.Prompts.Values[0];
        Assert.Equal(PromptKind.VaultCode, code.Kind);
        // PromptSheetCopy.Answer turns the typed entry into the value sent for this prompt kind.
        // The entry has 7 characters including the space, but the reply counts 6, so the space is
        // dropped.
        await link.AnswerValueAsync(code.Id, PromptSheetCopy.Answer(code.Kind, ["123 456"])!);
        await Replied("Got the vault.code (6 characters).");
    }

    [Fact]
    public async Task AQuestionAskedBeforeAChatOpensComesWithItsSnapshotAndIsAnsweredThere()
    {
        await using var gw = await GatewayFixture.StartAsync();
        var id = gw.AddSession("default", "Chat");
        await using var first = await Signed.InAsync(gw.Url);
        var chat = first.OpenChat("default", id, "Chat");
        await chat.OpenAsync();
        await chat.SendAsync("sudo restart the web server");
        // Waiting here confirms the question is open before the second device signs in.
        await Signed.Until(() => first.Questions.Waiting().Count == 1, "the sudo question");

        // Another device signs in afterwards: the open question rides the chat's resume snapshot.
        await using var second = await Signed.InAsync(gw.Url);
        var there = second.OpenChat("default", id, "Chat");
        using var link = second.Questions.Link("default");
        there.RuntimeBound += runtime => link.Bind(runtime, there.StoredId);
        await there.OpenAsync();
        await Signed.Until(() => link.Prompts.Values.Count == 1, "the replayed question");
        Assert.Equal(PromptKind.Sudo, link.Prompts.Values[0].Kind);
        await link.AnswerValueAsync(link.Prompts.Values[0].Id, "hunter2");
        // The answer is given on the second client, but the turn is checked on the first client's
        // chat, so the answer carries across devices.
        await Signed.Until(() => !chat.Busy && chat.Messages[^1].Text.EndsWith("Got the sudo (7 characters)."), "the turn to go on");
        await Signed.Until(() => first.Questions.Waiting().Count == 0, "the question to leave the first device");
    }
}
