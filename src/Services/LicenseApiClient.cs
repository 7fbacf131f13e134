/*
 * Calls the license service through the injected HttpClient, posting JSON to paths relative to its
 * base address and unwrapping a LicenseApiResult envelope. Every call fails in the same ways. A
 * non-success status or an empty body raises HttpRequestException. A nonzero Code or missing Data
 * raises LicenseApiException, carrying the server's code and message. Calls that send a
 * LicenseDeviceProofRequest share PostAsync. Trial start, activation and device recovery repeat
 * the same steps inline for their own request types. NormalizeCode is a separate helper that
 * reformats license codes typed or pasted by users.
 */
using System.Net.Http;
using System.Net.Http.Json;
using PicSmaller.Models;
using PicSmaller.Serialization;

namespace PicSmaller.Services;

public sealed class LicenseApiClient(HttpClient httpClient)
{
    public async Task<LicenseActivationResponse> StartTrialAsync(
        TrialStartRequest request,
        CancellationToken cancellationToken)
    {
        // The body is serialized as a TrialStartRequest, but the reply is handled exactly as in
        // PostAsync.
        using var response = await httpClient.PostAsJsonAsync(
            "app/v1/licenses/trial/start",
            request,
            PicSmallerJsonContext.Default.TrialStartRequest,
            cancellationToken);
        // The status is checked before the body is read, so an error response is never parsed as
        // an envelope.
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync(
            PicSmallerJsonContext.Default.LicenseApiResultLicenseActivationResponse,
            cancellationToken)
            ?? throw new HttpRequestException("试用服务返回了空响应");
        // Code 0 marks success. The Data check also rejects a success code that arrives with no
        // payload.
        if (result.Code != 0 || result.Data is null)
            throw new LicenseApiException(result.Code, result.Message);
        return result.Data;
    }

    public async Task<LicenseActivationResponse> ActivateAsync(
        LicenseActivationRequest request,
        CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(
            "app/v1/licenses/activate",
            request,
            PicSmallerJsonContext.Default.LicenseActivationRequest,
            cancellationToken);
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync(
            PicSmallerJsonContext.Default.LicenseApiResultLicenseActivationResponse,
            cancellationToken)
            ?? throw new HttpRequestException("授权服务返回了空响应");
        if (result.Code != 0 || result.Data is null)
            throw new LicenseApiException(result.Code, result.Message);
        return result.Data;
    }

    public Task<LicenseActivationResponse> RefreshAsync(
        LicenseDeviceProofRequest request,
        CancellationToken cancellationToken)
    {
        return PostAsync(
            "app/v1/licenses/refresh",
            request,
            PicSmallerJsonContext.Default.LicenseApiResultLicenseActivationResponse,
            cancellationToken);
    }

    public Task<LicenseActivationResponse> RefreshTrialAsync(
        LicenseDeviceProofRequest request,
        CancellationToken cancellationToken)
    {
        return PostAsync(
            "app/v1/licenses/trial/refresh",
            request,
            PicSmallerJsonContext.Default.LicenseApiResultLicenseActivationResponse,
            cancellationToken);
    }
    public Task<LicenseActivationResponse> RecoverAsync(
        LicenseDeviceProofRequest request,
        CancellationToken cancellationToken)
    {
        return PostAsync(
            "app/v1/licenses/recover",
            request,
            PicSmallerJsonContext.Default.LicenseApiResultLicenseActivationResponse,
            cancellationToken);
    }
    public async Task<LicenseActivationResponse> RecoverDeviceAsync(
        LicenseDeviceRecoveryRequest request,
        CancellationToken cancellationToken)
    {
        // Same steps as ActivateAsync, but the body is a LicenseDeviceRecoveryRequest instead of a
        // device proof.
        using var response = await httpClient.PostAsJsonAsync(
            "app/v1/licenses/recover-device",
            request,
            PicSmallerJsonContext.Default.LicenseDeviceRecoveryRequest,
            cancellationToken);
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync(
            PicSmallerJsonContext.Default.LicenseApiResultLicenseActivationResponse,
            cancellationToken) ?? throw new HttpRequestException("授权服务返回了空响应");
        if (result.Code != 0 || result.Data is null)
            throw new LicenseApiException(result.Code, result.Message);
        return result.Data;
    }

    public Task<LicenseStatusResponse> GetStatusAsync(
        LicenseDeviceProofRequest request,
        CancellationToken cancellationToken)
    {
        return PostAsync(
            "app/v1/licenses/status",
            request,
            PicSmallerJsonContext.Default.LicenseApiResultLicenseStatusResponse,
            cancellationToken);
    }

    public Task<LicenseStatusResponse> GetTrialStatusAsync(
        LicenseDeviceProofRequest request,
        CancellationToken cancellationToken)
    {
        return PostAsync(
            "app/v1/licenses/trial/status",
            request,
            PicSmallerJsonContext.Default.LicenseApiResultLicenseStatusResponse,
            cancellationToken);
    }

    /// <summary>
    /// The JsonTypeInfo argument decides which payload the envelope holds, so one method serves
    /// both the activation and the status endpoints. All JSON goes through the source-generated
    /// PicSmallerJsonContext instead of reflection.
    /// </summary>
    private async Task<T> PostAsync<T>(
        string path,
        LicenseDeviceProofRequest request,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<LicenseApiResult<T>> resultType,
        CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(
            path,
            request,
            PicSmallerJsonContext.Default.LicenseDeviceProofRequest,
            cancellationToken);
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync(resultType, cancellationToken)
            ?? throw new HttpRequestException("授权服务返回了空响应");
        if (result.Code != 0 || result.Data is null)
            throw new LicenseApiException(result.Code, result.Message);
        return result.Data;
    }

    public static string NormalizeCode(string value)
    {
        // 复制粘贴得到的授权码可能夹带空格、换行或连字符；只保留 ASCII
        // 字母和数字并转为大写，再按五位一组用连字符重新分组。
        var compact = new string(
            value.Where(char.IsAsciiLetterOrDigit)
                .Select(char.ToUpperInvariant)
                .ToArray());
        // The group count is the length divided by five, rounded up. For example, "abcde fghij-k"
        // compacts to ABCDEFGHIJK and becomes ABCDE-FGHIJ-K. Input with no ASCII letters or digits
        // gives an empty string.
        return string.Join('-',
            Enumerable.Range(0, (compact.Length + 4) / 5)
                .Select(index => compact.Substring(
                    index * 5,
                    Math.Min(5, compact.Length - index * 5))));
    }
}
