using System;

namespace Shared.Communication.JsonRpc
{
    /// <summary>
    /// Marks a service method that the JSON-RPC worker refuses to run on a connection that is not
    /// the main one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class AllowOnlyOnMainConnectionAttribute : Attribute
    {
        public AllowOnlyOnMainConnectionAttribute(bool onlyMain)
        {
            OnlyMain = onlyMain;
        }

        public bool OnlyMain { get; }
    }
}
