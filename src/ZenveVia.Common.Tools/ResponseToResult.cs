/*
 * Turns an HTTP response into a Result: a success status gives Ok, while any other status makes
 * EnsureSuccessStatusCode throw, and that exception's message is logged and returned as the
 * failure.
 */
using System;
using System.Net.Http;
using CSharpFunctionalExtensions;
using Serilog;

namespace ZenveVia.Common.Tools
{
    public static class ResponseToResult
    {
        public static Result ToResult(this HttpResponseMessage response)
        {
            try
            {
                response.EnsureSuccessStatusCode();

                return Result.Ok();
            }
            catch (Exception e)
            {
                Log.Error(e, @"Error");
                return Result.Fail(e.Message);
            }
        }
    }
}
