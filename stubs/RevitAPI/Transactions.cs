// Stand-in for the host's API (Autodesk.Revit.DB): transactions, groups, sub-transactions and
// failure handling. RollBack puts the model back as it was at Start; Commit raises
// DocumentChanged and hands the failures raised meanwhile to the preprocessor. Not the host.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    /// <summary>What Transaction, TransactionGroup and SubTransaction share: a snapshot taken at Start.</summary>
    public abstract class TxBase : IDisposable
    {
        internal readonly Document Doc;
        Snapshot snap;
        HashSet<long> outerModified;
        TransactionStatus status = TransactionStatus.Uninitialized;
        internal TxBase(Document d) { Doc = d; }

        public bool HasStarted() { return status != TransactionStatus.Uninitialized; }
        public bool HasEnded() { return status == TransactionStatus.Committed || status == TransactionStatus.RolledBack; }
        public TransactionStatus GetStatus() { return status; }
        internal virtual bool OpensModel { get { return true; } }

        internal TransactionStatus Begin()
        {
            if (HasStarted()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Already started.");
            snap = new Snapshot(Doc);
            outerModified = Doc.ModifiedIds;
            Doc.ModifiedIds = new HashSet<long>();
            Doc.Open.Add(snap);
            if (OpensModel) Doc.TxOpen++;
            return status = TransactionStatus.Started;
        }

        internal TransactionStatus End(bool commit)
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Not started or already ended.");
            if (Doc.Open.Count == 0 || Doc.Open[Doc.Open.Count - 1] != snap)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("An inner transaction is still open.");
            Doc.Open.RemoveAt(Doc.Open.Count - 1);
            if (OpensModel) Doc.TxOpen--;
            snap.Modified = Doc.ModifiedIds;
            Doc.ModifiedIds = outerModified;
            if (commit)
            {
                Doc.ModifiedIds.UnionWith(snap.Modified);
                if (Doc.Open.Count > 0) Doc.Open[Doc.Open.Count - 1].Added.UnionWith(snap.Added);
                return status = TransactionStatus.Committed;
            }
            snap.Restore(Doc);
            return status = TransactionStatus.RolledBack;
        }
        internal Snapshot Snap { get { return snap; } }

        public virtual void Dispose()
        {
            if (status == TransactionStatus.Started) try { End(false); } catch { }
        }
    }

    public class Transaction : TxBase
    {
        FailureHandlingOptions opts = new FailureHandlingOptions();
        public Transaction(Document d) : base(d) { }
        public Transaction(Document d, string name) : base(d) { Name = name; }
        public string Name { get; set; }
        public TransactionStatus Start() { return Begin(); }
        public TransactionStatus Start(string name) { Name = name; return Begin(); }
        public FailureHandlingOptions GetFailureHandlingOptions() { return opts; }
        public void SetFailureHandlingOptions(FailureHandlingOptions o) { opts = o; }

        public TransactionStatus Commit()
        {
            // Failures posted during the transaction go to the preprocessor first; errors left
            // unresolved, or a preprocessor that asks for it, roll the transaction back.
            var fails = Failures.Take(Doc);
            if (fails.Count > 0)
            {
                var acc = new FailuresAccessor(Doc, fails);
                var r = FailureProcessingResult.Continue;
                if (opts.Preprocessor != null) r = opts.Preprocessor.PreprocessFailures(acc);
                bool errorLeft = acc.Messages.Any(m => !m.Handled && m.GetSeverity() != FailureSeverity.Warning);
                if (r == FailureProcessingResult.ProceedWithRollBack || errorLeft) { End(false); return TransactionStatus.RolledBack; }
            }
            var st = End(true);
            Doc.RaiseChanged(Snap);
            return st;
        }
        public TransactionStatus RollBack() { Failures.Take(Doc); return End(false); }
    }

    public class SubTransaction : TxBase
    {
        public SubTransaction(Document d) : base(d) { }
        internal override bool OpensModel { get { return false; } }
        public TransactionStatus Start()
        {
            if (Doc.TxOpen <= 0) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            return Begin();
        }
        public TransactionStatus Commit() { return End(true); }
        public TransactionStatus RollBack() { return End(false); }
    }

    public class TransactionGroup : TxBase
    {
        public TransactionGroup(Document d) : base(d) { }
        public TransactionGroup(Document d, string name) : base(d) { Name = name; }
        public string Name { get; set; }
        internal override bool OpensModel { get { return false; } }
        public TransactionStatus Start() { return Begin(); }
        public TransactionStatus Commit() { return End(true); }
        /// <summary>
        /// Commit does the same thing here. In the host, Assimilate merges the group's transactions
        /// into one undo entry, which this stub does not model.
        /// </summary>
        public TransactionStatus Assimilate() { return End(true); }
        public TransactionStatus RollBack() { return End(false); }
    }

    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public enum FailureProcessingResult { Continue, ProceedWithRollBack, ProceedWithCommit, WaitForUserInput }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;
        /// <summary>
        /// This value is stored but never read by Commit or RollBack here. In the host it decides
        /// whether posted failures are cleared after a rollback.
        /// </summary>
        internal bool ClearAfterRollback;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { Preprocessor = p; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool b) { ClearAfterRollback = b; return this; }
    }

    public class FailureMessageAccessor
    {
        internal bool Handled;
        readonly FailureSeverity sev; readonly string text; readonly List<ElementId> failing, additional;
        internal FailureMessageAccessor(FailureSeverity s, string t, IEnumerable<ElementId> f, IEnumerable<ElementId> a)
        { sev = s; text = t; failing = f.ToList(); additional = (a ?? new ElementId[0]).ToList(); }
        public FailureSeverity GetSeverity() { return sev; }
        public string GetDescriptionText() { return text; }
        public ICollection<ElementId> GetFailingElementIds() { return failing; }
        public ICollection<ElementId> GetAdditionalElementIds() { return additional; }
        /// <summary>
        /// This stub works the answer out from severity and failing ids. In the host it depends on
        /// whether the failure's definition offers any resolution.
        /// </summary>
        public bool HasResolutions() { return sev != FailureSeverity.Warning && failing.Count > 0; }
    }

    public class FailuresAccessor
    {
        readonly Document doc;
        internal readonly List<FailureMessageAccessor> Messages;
        internal FailuresAccessor(Document d, List<FailureMessageAccessor> m) { doc = d; Messages = m; }
        public Document GetDocument() { return doc; }
        public IList<FailureMessageAccessor> GetFailureMessages() { return Messages.Where(m => !m.Handled).ToList(); }
        public void DeleteWarning(FailureMessageAccessor m) { if (m.GetSeverity() == FailureSeverity.Warning) m.Handled = true; }
        public void DeleteAllWarnings() { foreach (var m in Messages) DeleteWarning(m); }
        /// <summary>Resolves an error the host's default way: deletes the failing elements.</summary>
        public void ResolveFailure(FailureMessageAccessor m)
        {
            foreach (var id in m.GetFailingElementIds()) if (doc.GetElement(id) != null) doc.Delete(id);
            m.Handled = true;
        }
        public void DeleteElements(IList<ElementId> ids)
        {
            foreach (var id in ids) if (doc.GetElement(id) != null) doc.Delete(id);
            foreach (var m in Messages) if (m.GetFailingElementIds().All(i => doc.GetElement(i) == null)) m.Handled = true;
        }
    }

    /// <summary>Failures posted by the stand-in's own checks during a transaction, per document.</summary>
    internal static class Failures
    {
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, List<FailureMessageAccessor>> Posted =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Document, List<FailureMessageAccessor>>();
        internal static void Post(Document d, FailureSeverity s, string text, params ElementId[] ids)
        {
            Posted.GetOrCreateValue(d).Add(new FailureMessageAccessor(s, text, ids, null));
        }
        internal static List<FailureMessageAccessor> Take(Document d)
        {
            var l = Posted.GetOrCreateValue(d); var r = l.ToList(); l.Clear(); return r;
        }
    }
}
