/*
 * Immutable positional records describe requests sent to a broker. Every request record begins
 * with the same V, Id and Op parameters. BrokerRequest carries only these three, while each of the
 * others adds data for one operation, and the hello request nests a BrokerClientInfo describing
 * the client.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valtalix.Desktop.Client;

public sealed record BrokerHelloRequest(
    int V,
    Guid Id,
    string Op,
    BrokerClientInfo Client);

public sealed record BrokerClientInfo(
    string Product,
    string ProductVersion,
    string ExtensionId,
    string ExtensionVersion);

public sealed record BrokerGetTokenRequest(
    int V,
    Guid Id,
    string Op,
    int MinTtlSeconds);

public sealed record BrokerRequest(
    int V,
    Guid Id,
    string Op);

public sealed record BrokerRevisionChangedRequest(
    int V,
    Guid Id,
    string Op,
    string ProjectId,
    string RevisionId);

public sealed record BrokerLiveAnalysisStartedRequest(
    int V,
    Guid Id,
    string Op,
    string Product);

public sealed record BrokerUploadSupportBundleRequest(
    int V,
    Guid Id,
    string Op,
    string OrganizationId);
