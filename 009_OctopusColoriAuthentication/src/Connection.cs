/*
 * An HttpClient set up with a base address and a Bearer token, which can refresh that token
 * through the authenticator's RestoreAsync. CachedDownload keeps fetched files under the
 * application's Cache folder, keyed by a hash of the URI. PostFilesAsync sends streams as
 * multipart form data. All requests share the DefaultRequestHeaders Authorization value, so a
 * successful Authenticate call changes it for every later request.
 */
using Octopus.Colori.Core;
using Octopus.Colori.ML.Proxy;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System;
using Octopus.Colori.Server.Api;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using HeyRed.Mime;
using System.IO;

namespace Octopus.Colori.Authentication;

internal class Connection : HttpClient, IConnection
{
    private IAuthenticator Authenticator { get; }

    public Connection(IAuthenticator authenticator, Uri host, string accessToken)
    {
        Authenticator = authenticator;
        BaseAddress = host;
        DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Bearer", accessToken);
    }

    public async Task<bool> AuthenticateAsync()
    {
        var result = await Authenticator.RestoreAsync(default);
        // On null or an error result, the old header stays in place and false is returned.
        if (result == null || result.IsError)
        {
            return false;
        }

        DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Bearer", result.AccessToken);
        return true;
    }

    public bool Authenticate()
    {
        // Blocks the calling thread until RestoreAsync finishes; otherwise it behaves like
        // AuthenticateAsync.
        var result = Authenticator.RestoreAsync(default).GetAwaiter().GetResult();
        if (result == null || result.IsError)
        {
            return false;
        }

        DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Bearer", result.AccessToken);
        return true;
    }

    public async Task<Uri> CachedDownload(IApplication application, Uri uri)
    {
        var cacheFolder = Path.Combine(application.LocalApplicationDataPath.LocalPath, "Cache");
        Directory.CreateDirectory(cacheFolder);

        // The key is the 32-character uppercase hex MD5 of the full URI text, so the same URI
        // always maps to the same file. For example, a URI ending in image.png becomes that hex
        // string plus .png; the query string changes the key but not the extension.
        var key = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(uri.ToString())));
        var extension = Path.GetExtension(uri.LocalPath);

        var cachePath = Path.Combine(cacheFolder, key + extension);
        if (!File.Exists(cachePath))
        {
            // Writing to a .partial file and then moving it means a file at cachePath only appears
            // once fully written, so the File.Exists check never accepts a truncated download.
            var cachePathPartial = $"{cachePath}.partial";

            try
            {
                var bytes = await GetByteArrayAsync(uri);
                await File.WriteAllBytesAsync(cachePathPartial, bytes);
                File.Move(cachePathPartial, cachePath);
            }
            catch
            {
                // Any failure, whether from the download or the disk, deletes the partial file and
                // yields null instead of throwing.
                File.Delete(cachePathPartial);
                return null;
            }
        }

        return new Uri(cachePath);
    }


    public async Task<HttpResponseMessage> PostFilesAsync(
        string requestUri, IReadOnlyDictionary<string, Stream> files, string name = "files", string json = null,
        CancellationToken cancellationToken = default)
    {
        // Disposing the multipart content after the post also disposes each StreamContent and,
        // with it, the caller's streams.
        using var content = new MultipartFormDataContent();
        if (json != null)
        {
            content.Add(new StringContent(json, Encoding.UTF8, "application/json"), "json");
        }

        foreach (var item in files)
        {
            var data = new StreamContent(item.Value);
            data.Headers.ContentType = new MediaTypeHeaderValue(MimeTypesMap.GetMimeType(item.Key));
            // Every file goes under the same form field name, with the dictionary key as its file
            // name; the key's extension chooses the MIME type.
            content.Add(data, name, item.Key);
        }

        return await PostAsync(requestUri, content, cancellationToken);
    }

    HttpResponseMessage IConnection.Send(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
    {
        return Send(request, completionOption, cancellationToken);
    }
    HttpResponseMessage IConnection.Send(HttpRequestMessage request, HttpCompletionOption completionOption)
    {
        return Send(request, completionOption);
    }
}
