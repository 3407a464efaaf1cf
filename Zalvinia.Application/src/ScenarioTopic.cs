/*
 * Immutable scenario topic data with an id, display text and vocabulary.
 */
namespace Zalvinia.Application;

public sealed record ScenarioTopic(string Id, string Name, string Icon, string Introduction, string[] Vocabulary);
