/*
 * Maps one HttpRequest to an HttpResponse synchronously through a single method.
 */
namespace Shared.Http.Server.Interfaces
{
    public interface IHttpExecutor
    {
        HttpResponse Execute(HttpRequest request);
    }
}
