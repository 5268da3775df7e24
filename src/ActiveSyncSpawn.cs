using System.Runtime.InteropServices;
using System;


namespace DILibClr
{
    public partial class ActiveSyncSpawn : IDisposable
	{
        unsafe private  DILib.ActiveSyncSpawn* m_pclsSpawn;

        unsafe private void Cleanup ()
        {
            NativeMethods.delete (m_pclsSpawn);
        }

        #region IDisposable Members

        /// <summary>
        /// Cleanup runs only when disposing is true, that is when called from the public Dispose.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.Cleanup ();
            }
        }

        public void Dispose()
        {
            Dispose (true);
            // Take this object off the finalization queue and prevent finalization code 
            // for this object from executing a second time.
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable Members
        
    }
}
