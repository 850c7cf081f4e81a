/*
 * xUnit tests that run Probe-derived components under each transaction option and use ContextUtil
 * to read which transaction a call runs in and how votes settle it. Probe returns the current
 * transaction's Guid, or Guid.Empty when a context has none, and its Ids method has one component
 * call another so the two answers can be compared. Voter and the Recorder it enlists share one
 * list: Voter's activation hooks and the Recorder's outcome callbacks append to it, so the list's
 * order shows when each activation ended relative to its transaction's outcome.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Transactions;
using Xunit;

namespace ApplicationServices.Tests {
    public class Probe : ApplicationComponent {
        public Guid Id() {
            // Outside any context both ContextUtil reads throw COMException, which the last two
            // asserts of CallsRunInAContextOfTheirOption rely on.
            return ContextUtil.IsInTransaction ? ContextUtil.TransactionId : Guid.Empty;
        }

        public Guid[] Ids(Probe inner) {
            // Id() runs in the outer component's context and inner.Id() is a call into the inner
            // one's, so the pair compares the two contexts' transactions.
            return new[] { Id(), inner.Id() };
        }
    }

    [Transaction(TransactionOption.Required)] public class Required : Probe { }
    [Transaction(TransactionOption.RequiresNew)] public class RequiresNew : Probe { }
    [Transaction(TransactionOption.Supported)] public class Supported : Probe { }
    [Transaction(TransactionOption.NotSupported)] public class NotSupported : Probe { }
    [Transaction(TransactionOption.Disabled)] public class Disabled : Probe { }

    /// <summary>
    /// Logs its activations and the outcome of each transaction it enlists in.
    /// </summary>
    [Transaction(TransactionOption.Required)]
    public class Voter : Probe {
        private readonly List<string> _log;

        public Voter(List<string> log) {
            _log=log;
        }

        protected override void Activate() { _log.Add("activate"); }
        protected override void Deactivate() { _log.Add("deactivate"); }

        public Guid Enlist() {
            // A new Recorder is enlisted on each call, so every transaction Voter joins adds
            // exactly one "commit" or "rollback" to the log once it ends.
            Transaction.Current.EnlistVolatile(new Recorder(_log), EnlistmentOptions.None);
            return Id();
        }

        public void Done(bool commit) {
            // Done(false) leaves the vote as it stands, and VotesDecideTheOutcome expects that
            // transaction to roll back.
            if (commit)
                ContextUtil.MyTransactionVote=TransactionVote.Commit;
            ContextUtil.DeactivateOnReturn=true;
        }

        public void Complete() { ContextUtil.SetComplete(); }
        public void Abort() { ContextUtil.SetAbort(); }

        [AutoComplete]
        public void Auto(bool fail) {
            if (fail)
                throw new InvalidOperationException();
        }
    }

    class Recorder : IEnlistmentNotification {
        private readonly List<string> _log;

        public Recorder(List<string> log) {
            _log=log;
        }

        /// <summary>
        /// Prepare always agrees, so the outcome rests only on the component's vote.
        /// </summary>
        public void Prepare(PreparingEnlistment enlistment) { enlistment.Prepared(); }
        public void Commit(Enlistment enlistment) { _log.Add("commit"); enlistment.Done(); }
        public void Rollback(Enlistment enlistment) { _log.Add("rollback"); enlistment.Done(); }
        public void InDoubt(Enlistment enlistment) { enlistment.Done(); }
    }

    public class ComponentTests {
        // Mono's JIT skips the proxy for a call made straight on a new component, so each is passed in first.
        private static Guid Id(Probe probe) {
            return probe.Id();
        }

        private static Guid[] Ids(Probe outer, Probe inner) {
            return outer.Ids(inner);
        }

        [Fact]
        public void CallsRunInAContextOfTheirOption() {
            Assert.NotEqual(Guid.Empty, Id(new Required()));
            Assert.NotEqual(Guid.Empty, Id(new RequiresNew()));
            Assert.Equal(Guid.Empty, Id(new NotSupported()));
            Assert.Equal(Guid.Empty, Id(new Supported()));
            Guid[] ids=Ids(new Required(), new Required());
            Assert.Equal(ids[0], ids[1]);
            ids=Ids(new Required(), new Supported());
            Assert.Equal(ids[0], ids[1]);
            ids=Ids(new Required(), new RequiresNew());
            Assert.NotEqual(ids[0], ids[1]);
            Assert.NotEqual(Guid.Empty, ids[1]);
            Assert.Equal(Guid.Empty, Ids(new Required(), new NotSupported())[1]);
            // Disabled and a plain Probe are expected to run with no context at all.
            Assert.Throws<COMException>(() => Id(new Disabled()));
            Assert.Throws<COMException>(() => Id(new Probe()));
        }

        [Fact]
        public void VotesDecideTheOutcome() {
            var log=new List<string>();
            var voter=new Voter(log);
            Guid first=voter.Enlist();
            Assert.Equal(first, voter.Id());
            voter.Complete();
            // Complete ended the activation, so this Enlist gets a new activation and a new
            // transaction and therefore another Id.
            Assert.NotEqual(first, voter.Enlist());
            voter.Abort();
            voter.Enlist();
            voter.Done(true);
            voter.Enlist();
            voter.Done(false);
            voter.Enlist();
            voter.Auto(false);
            voter.Enlist();
            Assert.Throws<InvalidOperationException>(() => voter.Auto(true));
            // Six rounds, each "activate", "deactivate", then the outcome: Complete commits, Abort
            // rolls back, Done(true) commits, Done(false) rolls back, Auto(false) commits and
            // Auto(true), by throwing, rolls back.
            var expected=new List<string>();
            foreach (string outcome in new[] { "commit", "rollback", "commit", "rollback", "commit", "rollback" })
                expected.AddRange(new[] { "activate", "deactivate", outcome });
            Assert.Equal(expected, log);
        }

        [Fact]
        public void DisposeReleasesTheContext() {
            var log=new List<string>();
            var voter=new Voter(log);
            voter.Enlist();
            ((IDisposable)voter).Dispose();
            // Disposing ends the activation without a vote, and the open transaction rolls back.
            Assert.Equal(new[] { "activate", "deactivate", "rollback" }, log);
            // A second Dispose is expected not to throw; only calls after it fail.
            voter.Dispose();
            Assert.Throws<ObjectDisposedException>(() => voter.Id());
        }
    }
}
