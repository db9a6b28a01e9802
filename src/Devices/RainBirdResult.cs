/*
 * The JSON-RPC reply of the controller: result.data holds the hex reply of a tunnelled command,
 * and error is set instead when the controller refused the request.
 */
namespace SOLNOTEC.Devices
{
    public class RainBirdResult
    {
        public RainBirdResultData result;
        public RainBirdResultError error;
    }

    public class RainBirdResultData
    {
        public string data;
    }

    public class RainBirdResultError
    {
        public int code;
        public string message;
    }
}
