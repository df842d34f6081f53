using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TorveTra.Core;

/// <summary>Runs a program with arguments and returns its exit code and output.</summary>
public delegate (int, string) CommandRunner(string program, IReadOnlyList<string> arguments);

public interface IInstallCountTransport
{
    Task<int> PostJsonAsync(Uri address, string json, CancellationToken cancel);
}

public interface IReviewTransport
{
    Task<(int Status, string Body)> PostJsonAsync(Uri address, string json, CancellationToken cancel);
}
