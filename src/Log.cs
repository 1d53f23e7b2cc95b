/*
 * Sends error messages to Unity's console as errors.
 */
namespace Module
{
    public static class Log
    {
        public static void Error(string message)
        {
            UnityEngine.Debug.LogError(message);
        }
    }
}
