/*
 * Tests QappHookContextResolver.Resolve, which turns a hook request into a record id, a main id
 * and a filter id, or refuses it with an ApiException status. Commands always reports filter 7,
 * and States knows one closed order, 5, and one open disposition, 9, of event 5. Each case's
 * outcome follows from these fixed answers.
 */
using System.Net;
using Syrilio.Common;
using Syrilio.QappCommands;
using Xunit;

namespace Syrilio.Tests.QappCommands;

public class QappHookContextResolverTests
{
    private sealed class Commands() : QappCommandRepository(null!)
    {
        public override int? FilterIdOf(int kord, int recordId) => 7;
    }

    private sealed class States() : QappHookContextRepository(null!)
    {
        public override bool IsInterventoClosed(int idTestataOp) => idTestataOp == 5;
        public override QappHookDisposizione? Disposizione(int disposizioneId) =>
            disposizioneId == 9 ? new QappHookDisposizione(IdEvento: 5, Closed: false) : null;
    }

    private static readonly QappHookContextResolver Resolver = new(new Commands(), new States(), null!, null!);

    /// <summary>
    /// The hook name matches regardless of case. The ChiudiIntervento case carries no filter id
    /// although Commands would give 7, while the other hooks take it. A sub-id or a disposition id
    /// is appended to the record with an underscore.
    /// </summary>
    [Theory]
    [InlineData("chiudiintervento", 23, 5, null, null, "5", null)]
    [InlineData("AfterSave", 14, 5, null, 99999, "5_99999", 7)]
    [InlineData("AfterSave", 14, 5, 9, null, "5_9", 7)]
    [InlineData("AfterLoad", 22, 5, null, null, "5", 7)]
    public void Hooks_resolve_to_their_record_and_main_id(string hook, int kord, int recordId, int? disposizioneId,
        int? subId, string mainId, int? filterId)
    {
        var context = Resolver.Resolve(new QappContext(kord, recordId, Hook: hook, DisposizioneId: disposizioneId, HookSubId: subId));
        Assert.Equal((recordId, mainId, filterId), (context.RecordId, context.MainId, context.FilterId));
    }

    /// <summary>
    /// Record 6 is neither the closed order nor the event of disposition 9, which is why those two
    /// cases end in NotFound rather than BadRequest.
    /// </summary>
    [Theory]
    [InlineData("Nessuno", 23, 5, null, null, HttpStatusCode.BadRequest)]         // unknown hook
    [InlineData("ChiudiIntervento", 14, 5, null, null, HttpStatusCode.BadRequest)] // hook of another module
    [InlineData("AfterSave", 14, 5, null, 12, HttpStatusCode.BadRequest)]         // sub-id other than 99999
    [InlineData("ChiudiIntervento", 23, 6, null, null, HttpStatusCode.NotFound)]  // order still open
    [InlineData("AfterSave", 22, 5, 9, null, HttpStatusCode.BadRequest)]          // disposition outside events
    [InlineData("DisplayChiudiDisposizione", 14, 6, 9, null, HttpStatusCode.NotFound)] // disposition of another event
    public void Unfit_requests_are_refused(string hook, int kord, int recordId, int? disposizioneId, int? subId,
        HttpStatusCode status)
    {
        var e = Assert.Throws<ApiException>(() =>
            Resolver.Resolve(new QappContext(kord, recordId, Hook: hook, DisposizioneId: disposizioneId, HookSubId: subId)));
        Assert.Equal(status, e.Status);
    }
}
