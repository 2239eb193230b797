/*
 * Wraps a SetParametersResult in a response tagged set_parameters_response and keyed by request
 * id.
 */
using Dralelor.RevitPlugin.Revit;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

public record SetParametersResponse(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("type")] string Type = "set_parameters_response",
    [property: JsonPropertyName("result")] SetParametersResult? Result = null);
