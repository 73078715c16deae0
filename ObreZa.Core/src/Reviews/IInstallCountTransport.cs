namespace ObreZa.Core.Reviews;

/// <summary>Posts the install-count JSON to an address and returns the HTTP status code.</summary>
public interface IInstallCountTransport
{
	Task<int> PostJsonAsync(Uri address, string json, CancellationToken cancel);
}
