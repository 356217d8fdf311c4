/*
 * Declares the Ping member of the partial device command interface.
 */
using POSSrv.Interface;


namespace POSSrv.Interface
{
    public partial interface IPOSInterface
    {

        public Result Ping();


    }
}
