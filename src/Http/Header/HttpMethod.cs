/*
 * HTTP verbs with implicit values: Get 0, Post 1, Put 2, Delete 3.
 */
namespace Shared.Http.Header
{
    public enum HttpMethod
    {
        Get,
        Post,
        Put,
        Delete
    }
}
