/*
 * Records describing engine capabilities and the assets given as engine inputs.
 */
using System.Text.Json.Nodes;
namespace MiriLix.Core.Engines;
public sealed record EngineCapability(string ProfileId,string Name,string Operation,bool Available,string Reason);
public sealed record EngineInput(string Role,string AssetId,string Sha256);
