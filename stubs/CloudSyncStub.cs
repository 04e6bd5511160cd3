// Stand-in for the cloud sync server, which can't be reached here. It is the HttpMessageHandler of
// the HttpClient handed to CloudSyncService: it answers the PUT to .../api/v1/sync, keeps the body
// when the bearer token is the one it was given, and answers 401 otherwise.
using System.Net;

namespace Cyrifen.Stubs;

public sealed class CloudSyncStub(string token) : HttpMessageHandler
{
    /// <summary>The last body accepted, as uploaded.</summary>
    public byte[]? Stored { get; private set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Method != HttpMethod.Put || !request.RequestUri!.AbsolutePath.EndsWith("/api/v1/sync"))
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        if (request.Headers.Authorization is not { Scheme: "Bearer" } auth || auth.Parameter != token)
            return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        Stored = await request.Content!.ReadAsByteArrayAsync(cancellationToken);
        return new HttpResponseMessage(HttpStatusCode.OK);
    }
}
