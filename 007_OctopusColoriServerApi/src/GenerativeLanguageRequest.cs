/*
 * Request body carrying a model name, context strings, a prompt and a temperature.
 */
namespace Octopus.Colori.Server.Api;

public record GenerativeLanguageRequest(string Model,
    string[] PromptContext,
    string Prompt,
    float Temperature);
