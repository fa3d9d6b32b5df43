using System.IO;
using System.Transactions;

namespace jalvaRio.Txn
{
    /// <summary>
    /// File copies that take part in the ambient System.Transactions transaction: each copy is
    /// made at once; on rollback its target gets back what it held before, or is removed if it
    /// was new; on commit the kept copies of the old targets are deleted.
    /// </summary>
    public class TxFileManager
    {
        public void Copy(string sourceFileName, string destFileName, bool overwrite)
        {
            if (Transaction.Current != null)
            {
                Transaction.Current.EnlistVolatile(new CopyUndo(destFileName), EnlistmentOptions.None);
            }

            File.Copy(sourceFileName, destFileName, overwrite);
        }

        class CopyUndo : IEnlistmentNotification
        {
            private readonly string m_Target;
            private readonly string m_Backup;

            public CopyUndo(string target)
            {
                m_Target = target;
                if (File.Exists(target))
                {
                    m_Backup = Path.GetTempFileName();
                    File.Copy(target, m_Backup, true);
                }
            }

            public void Prepare(PreparingEnlistment preparingEnlistment)
            {
                preparingEnlistment.Prepared();
            }

            public void Commit(Enlistment enlistment)
            {
                if (m_Backup != null)
                {
                    File.Delete(m_Backup);
                }
                enlistment.Done();
            }

            public void Rollback(Enlistment enlistment)
            {
                if (m_Backup != null)
                {
                    File.Copy(m_Backup, m_Target, true);
                    File.Delete(m_Backup);
                }
                else if (File.Exists(m_Target))
                {
                    File.Delete(m_Target);
                }
                enlistment.Done();
            }

            public void InDoubt(Enlistment enlistment)
            {
                Rollback(enlistment);
            }
        }
    }
}
