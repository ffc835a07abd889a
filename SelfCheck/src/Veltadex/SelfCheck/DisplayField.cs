/*
 * Immutable record that pairs a label with its value text.
 */
using System.Text.Json.Serialization;

namespace Veltadex.SelfCheck;

public sealed record DisplayField(string Label, string Value);
