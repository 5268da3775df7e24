/*
 * Callback that receives a progress percentage together with a status text.
 */
using System;

namespace DILibClr
{
    public interface IProgress
    {
        void OnSetProgress(int nPrc, string strText);
    }
}
