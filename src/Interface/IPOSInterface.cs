using POSSrv.Interface;


namespace POSSrv.Interface
{
    public interface IPOSInterface
    {

        public Result Ping();


    }
}
