/*
 * Tests the confirmation behaviour that a unit of work runs after commit or rollback, in its
 * Latin-lettered form and in its Cyrillic twin, and the repair item built on
 * MappersQueueItemRepairSession. Create gives each behaviour success and fail callbacks that write
 * to a log, and the stub UnitOfWork drives it. Commit saves, commits and commits the session, then
 * passes Success, or SuccessAfterRefresh when the session commit throws; Rollback passes Fail.
 * Items the behaviour leaves in the queue's emergency list are run by ProcessEmergency, which
 * keeps those that answer Repair. RecordingVerifying answers the commit check from a fixed list.
 */
using Acme.Wattle.DomainObjects.DomainBehaviours;
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.Stubs;

using static Acme.Wattle.DomainObjects.Interfaces.UnitOfWorkCommitVerifyingResult;

namespace Acme.Wattle.DomainObjects.Tests;

public class ConfirmationBehaviourTests
{
    /// <summary>
    /// The Latin behaviour, as the unit of work creates it, or its Cyrillic twin, created by hand.
    /// </summary>
    private static IDomainBehaviour Create(World world, bool cyrillic, IUnitOfWorkCommitVerifying verifying, List<string> log)
    {
        if (cyrillic)
        {
            // Built by hand from the world's exception policy, mappers and queue. The stub unit of
            // work builds the Latin form from the three it was given and calls the verifying
            // factory at once.
            return new DomainBehaviourWithСonfirmation(world.ExceptionPolicy, world.Mappers, world.Queue, verifying)
                .SetSuccessfulAll(() => log.Add("success"))
                .SetFailAll(() => log.Add("fail"));
        }

        return world.UnitOfWorks.Instance.CreateDomainBehaviourWithConfirmation(() => verifying)
            .SetSuccessfulAll(() => log.Add("success"))
            .SetFailAll(() => log.Add("fail"));
    }

    /// <summary>
    /// Runs one behaviour through a committed unit of work and another through a rolled-back one,
    /// runs the emergency queue once and returns the log.
    /// </summary>
    private static List<string> CommitThenRollback(bool cyrillic)
    {
        var world = new World();
        var verifyingFactory = new CommitVerifyingFactory(world.UnitOfWorks);
        var log = new List<string>();

        var unitOfWork = world.UnitOfWorks.Begin();
        unitOfWork.AddBehaviour(Create(world, cyrillic, verifyingFactory.Create<ItemMapper>(1), log));
        unitOfWork.Commit();
        unitOfWork = world.UnitOfWorks.Begin();
        unitOfWork.AddBehaviour(Create(world, cyrillic, verifyingFactory.Create<ItemMapper>(2), log));
        unitOfWork.Rollback();
        world.Queue.ProcessEmergency();

        // After one emergency run nothing is expected to remain queued, so neither behaviour is
        // left waiting for repair.
        Assert.Empty(world.Queue.Emergency);
        return log;
    }

    [Fact]
    public void The_behaviour_runs_the_success_callback_on_commit_and_the_fail_callback_on_rollback_once()
    {
        // Each callback is expected exactly once and in this order; a repeated success or fail
        // would show up as an extra entry.
        Assert.Equal(new[] { "success", "fail" }, CommitThenRollback(cyrillic: false));
    }

    [Fact]
    public void Its_Cyrillic_twin_runs_the_success_callback_on_commit_and_the_fail_callback_on_rollback_once()
    {
        Assert.Equal(new[] { "success", "fail" }, CommitThenRollback(cyrillic: true));
    }

    [Fact]
    public void A_repair_session_item_verifies_with_one_session_id_across_two_runs()
    {
        var world = new World();
        // A committed session's monitor reports that no transaction exists any more, which lets
        // the item go on to verification.
        var committed = new MappersSession();
        committed.Commit();
        // The first check answers NotVerified and every later one Applied.
        var verifying = new RecordingVerifying(NotVerified, Applied);
        var log = new List<string>();
        var item = new RepairItem(world.Mappers, committed, verifying, log);

        // TryProcess is expected to return false on the NotVerified run. The item is then queued
        // by hand, and the emergency run, answered Applied, logs success and drops it.
        Assert.False(item.TryProcess(world.Queue));
        world.Queue.AddEmergency(item.QueueItem);
        world.Queue.ProcessEmergency();

        // Two checks were made and both carried the same session id, so the id stays fixed for the
        // item rather than being drawn anew on each run.
        Assert.Equal(2, verifying.SessionIds.Count);
        Assert.Single(verifying.SessionIds.Distinct());
        Assert.Equal(new[] { "success" }, log);
        Assert.Empty(world.Queue.Emergency);
    }

    [Fact]
    public void A_callback_may_be_defined_once()
    {
        var world = new World();
        var latin = new DomainBehaviourWithConfirmation(world.ExceptionPolicy, world.Mappers, world.Queue, new RecordingVerifying());
        var cyrillic = new DomainBehaviourWithСonfirmation(world.ExceptionPolicy, world.Mappers, world.Queue, new RecordingVerifying());

        // Latin form: both callbacks are set with separate sync and async actions, after which
        // every All form, SetAnyAll included, is expected to throw.
        latin.SetSuccessful(() => { }, () => ValueTask.CompletedTask).SetFail(() => { }, () => ValueTask.CompletedTask);
        Assert.Throws<InvalidOperationException>(() => latin.SetSuccessfulAll(() => { }));
        Assert.Throws<InvalidOperationException>(() => latin.SetFailAll(() => { }));
        Assert.Throws<InvalidOperationException>(() => latin.SetAnyAll(() => { }));

        // Cyrillic form, the other way round: after the All forms, every two-action form, SetAny
        // included, is expected to throw, so a callback counts as defined whichever form set it.
        cyrillic.SetSuccessfulAll(() => { }).SetFailAll(() => { });
        Assert.Throws<InvalidOperationException>(() => cyrillic.SetSuccessful(() => { }, () => ValueTask.CompletedTask));
        Assert.Throws<InvalidOperationException>(() => cyrillic.SetFail(() => { }, () => ValueTask.CompletedTask));
        Assert.Throws<InvalidOperationException>(() => cyrillic.SetAny(() => { }, () => ValueTask.CompletedTask));
    }

    [Theory]
    [InlineData(false, Applied, "success")]
    [InlineData(false, NotApplied, "fail")]
    [InlineData(false, NotVerified, "")]
    [InlineData(true, Applied, "success")]
    [InlineData(true, NotApplied, "fail")]
    [InlineData(true, NotVerified, "")]
    public void After_a_commit_that_reports_an_error_the_verification_decides_the_callback(bool cyrillic, UnitOfWorkCommitVerifyingResult result, string expected)
    {
        var world = new World();
        var log = new List<string>();
        var unitOfWork = world.UnitOfWorks.Begin();
        // The check answers result on every call, since RecordingVerifying repeats its last
        // answer.
        unitOfWork.AddBehaviour(Create(world, cyrillic, new RecordingVerifying(result), log));
        // The session records Committed and then throws this error. The stub unit of work reports
        // the error to the exception policy and closes its behaviours with SuccessAfterRefresh
        // instead of Success.
        world.Session.CommitError = new IOException("connection dropped after commit");

        unitOfWork.Commit();
        world.Queue.ProcessEmergency();

        // Expected: Applied gives success, NotApplied gives fail, and NotVerified leaves the log
        // empty. Each case records the one IOException and leaves nothing queued after an
        // emergency run.
        Assert.Equal(expected, string.Join(",", log));
        Assert.Single(world.ExceptionPolicy.Exceptions);
        Assert.Empty(world.Queue.Emergency);
    }

    [Fact]
    public void An_attempt_that_throws_is_reported_and_finished_from_the_emergency_queue()
    {
        var world = new World();
        var failures = 0;
        var unitOfWork = world.UnitOfWorks.Begin();
        unitOfWork.AddBehaviour(unitOfWork.CreateDomainBehaviourWithConfirmation(() => new RecordingVerifying())
            .SetFailAll(() =>
            {
                // The first call sees 0 and throws; the second sees 1 and returns. By then
                // failures has reached 2.
                if (failures++ == 0)
                {
                    throw new InvalidOperationException("first attempt");
                }
            }));

        // Rollback closes with Fail. The throwing callback is expected to be reported to the
        // exception policy and to leave one item in the emergency queue.
        unitOfWork.Rollback();
        Assert.Single(world.Queue.Emergency);
        Assert.IsType<InvalidOperationException>(Assert.Single(world.ExceptionPolicy.Exceptions));

        // The emergency run calls the fail callback a second time, which now returns, so failures
        // reaches 2 and the queue empties.
        world.Queue.ProcessEmergency();
        Assert.Equal(2, failures);
        Assert.Empty(world.Queue.Emergency);
    }

    [Fact]
    public void While_the_monitored_transaction_is_open_the_item_stays_queued()
    {
        var world = new World();
        // A new session is still Open, so its monitor reports the transaction as existing.
        var open = new MappersSession();
        var verifying = new RecordingVerifying(Applied);
        var log = new List<string>();
        world.Queue.AddEmergency(new RepairItem(world.Mappers, open, verifying, log).QueueItem);

        // While the transaction exists, the item is expected to stay queued without being verified
        // at all.
        world.Queue.ProcessEmergency();
        Assert.Single(world.Queue.Emergency);
        Assert.Empty(verifying.SessionIds);

        // Once the session is committed, Exists turns false, and the next run verifies, gets
        // Applied and logs success.
        open.Commit();
        world.Queue.ProcessEmergency();
        Assert.Empty(world.Queue.Emergency);
        Assert.Equal(new[] { "success" }, log);
    }

    [Fact]
    public async Task The_async_commit_reaches_the_async_callbacks()
    {
        var world = new World();
        var log = new List<string>();
        // Two rounds share one log. The first is a clean commit that passes Success. In the second
        // the session commit throws after applying, which passes SuccessAfterRefresh and is
        // checked by a verification answering Applied.
        foreach (var commitError in new[] { null, new IOException("connection dropped after commit") })
        {
            var unitOfWork = world.UnitOfWorks.Begin();
            unitOfWork.AddBehaviour(unitOfWork.CreateDomainBehaviourWithConfirmation(() => new RecordingVerifying(Applied))
                .SetSuccessful(() => log.Add("success"), () =>
                {
                    log.Add("success async");
                    return ValueTask.CompletedTask;
                })
                .SetFail(() => log.Add("fail"), () =>
                {
                    log.Add("fail async");
                    return ValueTask.CompletedTask;
                }));
            world.Session.CommitError = commitError;
            await unitOfWork.CommitAsync();
        }

        // Both rounds are expected to log only the async success action: CommitAsync runs no sync
        // action, and neither round runs a fail action.
        Assert.Equal(new[] { "success async", "success async" }, log);
    }

    /// <summary>
    /// Verification that answers as it is told, in turn, and records the session ids it is asked with.
    /// </summary>
    private sealed class RecordingVerifying(params UnitOfWorkCommitVerifyingResult[] answers) : IUnitOfWorkCommitVerifying
    {
        public List<Guid> SessionIds { get; } = new();

        public UnitOfWorkCommitVerifyingResult Verify(Guid sessionId, IMappersSession mappersSession)
        {
            SessionIds.Add(sessionId);
            // The id is recorded first, so Count is 1 on the first call and picks answers[0]; past
            // the end, Math.Min holds the index at the last answer. With NotVerified, Applied the
            // calls give NotVerified, Applied, Applied; with no answers every call gives
            // NotVerified.
            return answers.Length == 0 ? NotVerified : answers[Math.Min(SessionIds.Count, answers.Length) - 1];
        }

        public ValueTask<UnitOfWorkCommitVerifyingResult> VerifyAsync(Guid sessionId, IMappersSession mappersSession) => ValueTask.FromResult(Verify(sessionId, mappersSession));
    }

    /// <summary>
    /// The hooks write to the log, and the async hooks call the sync ones, so both paths log the
    /// same words.
    /// </summary>
    private sealed class RepairItem(IMappers mappers, IMappersSessionTransactionMonitor monitor, IUnitOfWorkCommitVerifying verify, List<string> log)
        : MappersQueueItemRepairSession(mappers, monitor, verify)
    {
        protected override void DoSuccessful() => log.Add("success");

        protected override ValueTask DoSuccessfulAsync()
        {
            DoSuccessful();
            return ValueTask.CompletedTask;
        }

        protected override void DoFail() => log.Add("fail");

        protected override ValueTask DoFailAsync()
        {
            DoFail();
            return ValueTask.CompletedTask;
        }
    }
}
