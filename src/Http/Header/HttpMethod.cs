namespace Shared.Http.Header
{
    public enum HttpMethod
    {
        /// <summary>
        /// Only these four verbs are represented.
        /// </summary>
        Get,
        Post,
        Put,
        Delete
    }
}
