/*
 * Hands out process-wide unique ids as increasing decimal strings starting at "1"; the lock keeps
 * the increment and the read together across threads.
 */
namespace Shared.Utility
{
    public static class IdGenerator
    {
        private static readonly object _idLock = new object();
        private static int _uniqueId;

        public static string GenerateNewId()
        {
            string id;
            lock(_idLock)
            {
                _uniqueId++;
                id = _uniqueId.ToString();
            }
            return id;
        }
    }
}
