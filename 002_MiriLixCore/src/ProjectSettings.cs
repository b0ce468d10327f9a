using System.Text.Json.Nodes;
using MiriLix.Core.Engines;

namespace MiriLix.Core;

/// Project settings as the schema stores them (aspect, visual style, tone,
/// constraints, seed).
public record ProjectSettings(string Aspect, string VisualStyle, string Tone, string Constraints, int Seed = 0);
