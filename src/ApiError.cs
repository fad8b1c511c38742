/*
 * Exception that carries an error code, which is also its message, a numeric status and optional
 * JSON data.
 */
using System;
using System.Text.Json.Nodes;

namespace MideTro;

public sealed class ApiError : Exception
{
    public ApiError(string code, int status, JsonNode? data) : base(code)
    {
        Code = code; Status = status; Data = data;
    }
    public string Code { get; }
    public int Status { get; }
    public JsonNode? Data { get; }
}
