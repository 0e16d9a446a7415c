/*
 * Turns objects into JSON with camelCase property names, indented for the whole report and on one
 * line for single values.
 */
using System.Text.Json;
namespace WelmerenDriverSetup
{
    // The repair report and the step log's outcome lines, with camelCase names.
    internal static class ReportJson
    {
        static readonly JsonSerializerOptions Indented = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
        static readonly JsonSerializerOptions OneLine = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        public static string Serialize(object report) => JsonSerializer.Serialize(report, Indented);
        /// <summary>
        /// A null value gives the text null, not an empty string.
        /// </summary>
        public static string Of(object? value) => JsonSerializer.Serialize(value, OneLine);
    }
}
