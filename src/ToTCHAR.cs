using System ;
using msclr.interop;
using System.Runtime.InteropServices;


namespace DILibClr
{
    /// <summary>
    /// Owns a marshalling context. The text pointers it hands out stay valid only until Dispose.
    /// </summary>
    public class ToTCHAR : IDisposable
    {
        #region Public Functions
        /// <summary>
        /// Keeps a wide and a narrow native copy of strTxt until Dispose.
        /// </summary>
        unsafe public ToTCHAR (string strTxt)
        {
            m_stcContext = new msclr.interop.marshal_context ();
            m_pszWTxt = m_stcContext.marshal_as_wchar (strTxt);
            m_pszCTxt = m_stcContext.marshal_as_char (strTxt);
        }

        /// <summary>
        /// Wide text pointer for native calls.
        /// </summary>
        unsafe public static implicit operator char* (ToTCHAR arg)
        {
            return arg.m_pszWTxt;
        }

        /// <summary>
        /// Narrow text pointer for native calls.
        /// </summary>
        unsafe public static implicit operator sbyte* (ToTCHAR arg)
        {
            return arg.m_pszCTxt;
        }

        #endregion Public Functions
        #region Private Functionality

        /// <summary>
        /// Disposing the context frees the native buffers, so the pointers above must not be used
        /// afterwards.
        /// </summary>
        private void Cleanup ()
        {
            if (m_stcContext != null)
            {
                m_stcContext.Dispose ();
            }
        }

        #endregion Private Functionality
        #region Variables

        msclr.interop.marshal_context  m_stcContext;
        unsafe char* m_pszWTxt;
        unsafe sbyte* m_pszCTxt;

        #endregion Variables
        #region IDisposable Members

        protected virtual void Dispose ([MarshalAs (UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.Cleanup ();
            }
        }

        public void Dispose ()
        {
            Dispose (true);

            // Take this object off the finalization queue and prevent finalization code 
            // for this object from executing a second time.
            GC.SuppressFinalize (this);
        }

        #endregion IDisposable Members
    }
}
