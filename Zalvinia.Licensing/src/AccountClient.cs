/*
 * Sends JSON POST requests to a fixed HTTPS account endpoint and returns strictly parsed JSON
 * replies. Redirects, oversized bodies and unexpected content types are rejected. Each public
 * operation checks its arguments locally, then calls the shared SendAsync. SendAsync caps the
 * request at 4096 bytes and the reply at 32768, and attaches a refresh token as bearer only when
 * one is given. It turns network failures, timeouts and error statuses into
 * AccountServiceException codes with user-facing messages. A challenge from ChallengeAsync is
 * passed to VerifyAsync together with the emailed code; RefreshAsync and LogoutAsync take a saved
 * token instead.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvinia.Licensing;
/// <summary>Small HTTPS-only JSON client for the account service. HTTP redirects are never followed.</summary>
public sealed class AccountClient : IDisposable
{
    static readonly JsonSerializerOptions Json=new(){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,MaxDepth=12};
    readonly HttpClient http; readonly Uri endpoint;
    sealed record LogoutResult(bool SignedOut);

    /// <summary>
    /// The default handler follows no redirects, keeps no cookies and does no decompression, so the
    /// checks in SendAsync see the raw reply.
    /// </summary>
    public AccountClient():this(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,AutomaticDecompression=DecompressionMethods.None}){}
    public AccountClient(HttpMessageHandler handler):this(handler,AccountProtocol.Service){}
    internal AccountClient(HttpMessageHandler handler,Uri endpoint)
    {
        // Routes are resolved relative to this URI, so its path must end in '/': a base path /api/
        // plus route verify gives /api/verify, while /api would give /verify.
        if(!endpoint.IsAbsoluteUri||endpoint.Scheme!=Uri.UriSchemeHttps||!string.IsNullOrEmpty(endpoint.UserInfo)||!string.IsNullOrEmpty(endpoint.Query)||!string.IsNullOrEmpty(endpoint.Fragment)||!endpoint.AbsolutePath.EndsWith('/'))throw new ArgumentException("Account services require a fixed HTTPS endpoint.");
        this.endpoint=endpoint;
        // The client owns the handler and disposes it with itself; a request running past 12
        // seconds ends up in the timeout case below.
        http=new(handler,true){Timeout=TimeSpan.FromSeconds(12)};
    }

    async Task<T> SendAsync<T>(string route,object body,string? bearer,CancellationToken ct)
    {
        using var request=new HttpRequestMessage(HttpMethod.Post,new Uri(endpoint,route));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if(bearer is not null)
        {
            if(!AccountProtocol.IsRefresh(bearer))throw new FormatException("Invalid saved sign-in credential.");
            request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",bearer);
        }
        var payload=JsonSerializer.SerializeToUtf8Bytes(body,Json);
        if(payload.Length>4096)throw new FormatException("The account request is too large.");
        request.Content=new ByteArrayContent(payload);request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");
        try
        {
            // Reading only the headers first lets the redirect, type and length checks reject a
            // reply before its body is buffered.
            using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false);
            // A redirect is any Location header, any 3xx status, or a final request URI whose
            // scheme, host or port differs from the endpoint's.
            if(response.Headers.Location is not null||(int)response.StatusCode is >=300 and <400||response.RequestMessage?.RequestUri?.GetLeftPart(UriPartial.Authority)!=endpoint.GetLeftPart(UriPartial.Authority))
                throw new AccountServiceException("unavailable","The account service returned an unexpected redirect.");
            // The declared length is checked up front, but the loop below still counts bytes,
            // since the header can be absent.
            if(response.Content.Headers.ContentLength is >32768||response.Content.Headers.ContentType?.MediaType!="application/json")
                throw new AccountServiceException("unavailable","The account service returned an unsupported response.");
            var stream=await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using(stream)
            {
                using var bytes=new MemoryStream();var buffer=new byte[4096];int count;
                while((count=await stream.ReadAsync(buffer,ct).ConfigureAwait(false))>0)
                {
                    // With a 4096-byte buffer, eight full reads reach exactly 32768 bytes, which
                    // is allowed; any further byte throws.
                    if(bytes.Length+count>32768)throw new AccountServiceException("unavailable","The account service response is too large.");
                    bytes.Write(buffer,0,count);
                }
                // Error replies are read within the same limit, but their body is discarded and
                // only the status picks the code.
                if(!response.IsSuccessStatusCode)
                {
                    var code=response.StatusCode switch
                    {
                        HttpStatusCode.Unauthorized=>"invalid_session",HttpStatusCode.TooManyRequests=>"rate_limited",
                        HttpStatusCode.BadRequest=>"invalid_request",_=>"unavailable"
                    };
                    // A 401 on the verify route means a wrong or expired code, not a dead session.
                    if(route=="verify"&&response.StatusCode==HttpStatusCode.Unauthorized)code="invalid_code";
                    var message=code switch
                    {
                        "invalid_code"=>"The verification code is invalid or expired.",
                        "invalid_session"=>"This sign-in is no longer valid. Verify your email again.",
                        "rate_limited"=>"Please wait before retrying.",
                        "invalid_request"=>"Check the email, intended use and agreement selection.",
                        _=>"The account service is temporarily unavailable. Your saved sign-in is preserved."
                    };
                    throw new AccountServiceException(code,message);
                }
                return LicenseTokens.StrictRead<T>(bytes.ToArray());
            }
        }
        catch(HttpRequestException){throw new AccountServiceException("unavailable","The account service could not be reached. Your saved sign-in is preserved.");}
        catch(OperationCanceledException)when(!ct.IsCancellationRequested)
        {
            // Reached only when the caller's own token was not cancelled, such as on the 12-second
            // client timeout; caller cancellation propagates unchanged.
            throw new AccountServiceException("unavailable","The account request timed out. Its result may be uncertain; use Retry rather than requesting repeated emails.");
        }
    }
    public async Task<AccountChallenge> ChallengeAsync(string email,string device,LicenseUse use,string agreement,bool accepted,CancellationToken ct=default)
    {
        email=AccountProtocol.NormalizeEmail(email);
        // The request always sends accept=true, so a false accepted flag stops here; the agreement
        // is capped at 64 characters.
        if(!LicenseTokens.IsHash(device)||use is not (LicenseUse.PersonalNonCommercial or LicenseUse.Commercial)||!accepted||agreement.Length>64)
            throw new FormatException("Choose intended use and accept the software agreements before requesting a verification code.");
        var value=await SendAsync<AccountChallenge>("challenges",
            new{email,device,use=(int)use,agreement,accept=true},null,ct).ConfigureAwait(false);
        // The reply must carry an opaque challenge id, a UTC expiry and a non-null message of at
        // most 500 characters.
        if(!AccountProtocol.IsOpaque(value.ChallengeId)||value.ExpiresUtc.Offset!=TimeSpan.Zero||value.Message is null||value.Message.Length>500)
            throw new InvalidDataException("Invalid verification challenge response.");
        return value;
    }
    public Task<AccountCredential> VerifyAsync(AccountChallenge challenge,string code,string device,
        string requestId,CancellationToken ct=default)
    {
        // code?.Length yields null for a null code, which fails the length test; only exactly
        // eight ASCII digits pass.
        if(!AccountProtocol.IsOpaque(challenge.ChallengeId)||code?.Length!=8||!code.All(char.IsAsciiDigit)||!LicenseTokens.IsHash(device)||!AccountProtocol.IsOpaque(requestId))
            throw new FormatException("Enter the eight-digit verification code.");
        return SendAsync<AccountCredential>("verify",new{challenge=challenge.ChallengeId,code,device,requestId},null,ct);
    }
    public Task<AccountCredential> RefreshAsync(string token,string device,string requestId,CancellationToken ct=default)
    {
        if(!LicenseTokens.IsHash(device)||!AccountProtocol.IsOpaque(requestId))throw new FormatException("Invalid account refresh request.");
        // The refresh token travels only as the bearer header, where SendAsync checks its format
        // before anything is sent.
        return SendAsync<AccountCredential>("refresh",new{device,requestId},token,ct);
    }
    public async Task LogoutAsync(string token,string device,CancellationToken ct=default)
    {
        // The reply is still parsed, so a malformed logout response throws even though its value
        // is unused.
        _=await SendAsync<LogoutResult>("logout",new{device},token,ct).ConfigureAwait(false);
    }
    public void Dispose()=>http.Dispose();
}
