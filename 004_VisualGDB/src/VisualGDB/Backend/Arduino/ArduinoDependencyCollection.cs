using System;
using System.Collections.Generic;
using VisualGDB.Backend.Arduino;

namespace VisualGDB.Backend.Arduino
{
    public class ArduinoDependencyCollection
    {
        public List<Dependency> Dependencies = new List<Dependency>();

        public enum DependencyType
        {
            Platform,
            Library
        }

        public struct Dependency
        {
            public DependencyType Type;
            public ArduinoPackageTypes.PackageKey Key;
        }
    }
}
