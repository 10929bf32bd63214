using System;
using System.Collections.Generic;
using System.ComponentModel;
using MeldeTia;

public interface IResourceProvider
{
    /// <summary>
    /// includeAll defaults to false when omitted.
    /// </summary>
    IEnumerable<BuildTarget3> GetEntries(bool includeAll = default(bool));
    je4 Resolve(ConfigurationIdentifier configuration);
    string Title { get; }
    /// <summary>
    /// The result comes back through matched instead of a return value, so callers must read it
    /// after the call.
    /// </summary>
    void TryMatch(ConfigurationIdentifier configuration, BuildTarget3 target, bool exact, out bool matched);
    void Publish(string name, IEnumerable<string> values, bool replace);
    gu2 Find(string name);
    void Subscribe(Action callback);
    bool Validate(string[] first, string[] second, string[] third, string[] fourth);
    ConfigurationIdentifier[] Items { get; }
    string Name { get; }
}
