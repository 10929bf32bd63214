using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalmeZa.Commands
{
    /// <summary>
    /// Changes to the environment of a launched command. A value may name the previous value of a
    /// variable as %NAME%; it is expanded on the machine that runs the command. As a single string
    /// the records are written as NAME=VALUE and separated by '|'.
    /// </summary>
    public class ModifiedEnvirionment
    {
        public class Record
        {
            public string VariableName;
            public string Value;

            public Record()
            {
            }

            public Record(string variableName, string value)
            {
                VariableName = variableName;
                Value = value;
            }

            /// <summary>
            /// Splits at the first '='; text without '=' gives a variable with an empty value.
            /// </summary>
            public static Record FromString(string text)
            {
                int idx = text.IndexOf('=');
                if (idx < 0)
                    return new Record(text.Trim(), "");
                return new Record(text.Substring(0, idx).Trim(), text.Substring(idx + 1));
            }

            public override string ToString()
            {
                return VariableName + "=" + Value;
            }
        }

        public List<Record> Records = new List<Record>();
        public List<string> EnvironmentSetupFiles;

        public ModifiedEnvirionment()
        {
        }

        /// <summary>
        /// Takes variable names and values in turn: name, value, name, value...
        /// </summary>
        public ModifiedEnvirionment(string[] namesAndValues)
        {
            for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
                Records.Add(new Record(namesAndValues[i], namesAndValues[i + 1]));
        }

        public ModifiedEnvirionment Clone()
        {
            return ToCanonicalType();
        }

        /// <summary>
        /// A plain copy of this environment (also of a derived one), with its own record list.
        /// </summary>
        public ModifiedEnvirionment ToCanonicalType()
        {
            return new ModifiedEnvirionment
            {
                Records = Records?.Select(r => new Record(r.VariableName, r.Value)).ToList() ?? new List<Record>(),
                EnvironmentSetupFiles = EnvironmentSetupFiles == null ? null : new List<string>(EnvironmentSetupFiles),
            };
        }

        /// <summary>
        /// Replaces the value of the first record for the variable, or adds a record.
        /// </summary>
        public void Set(string variableName, string value)
        {
            var rec = Records.FirstOrDefault(r => string.Equals(r.VariableName, variableName, StringComparison.OrdinalIgnoreCase));
            if (rec != null)
                rec.Value = value;
            else
                Records.Add(new Record(variableName, value));
        }

        /// <summary>
        /// Null or blank text gives null (no changes to the environment).
        /// </summary>
        public static ModifiedEnvirionment FromSingleString(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            var result = new ModifiedEnvirionment();
            foreach (var part in text.Split('|'))
                if (!string.IsNullOrWhiteSpace(part))
                    result.Records.Add(Record.FromString(part));
            return result;
        }

        public static ModifiedEnvirionment FromDictionary(IDictionary<string, string> variables)
        {
            if (variables == null)
                return null;
            var result = new ModifiedEnvirionment();
            foreach (var kv in variables)
                result.Records.Add(new Record(kv.Key, kv.Value));
            return result;
        }

        /// <summary>
        /// The records of <paramref name="overrides"/> are applied on top of <paramref name="baseEnvironment"/>:
        /// a variable set in both takes the overriding value, where %NAME% of that same variable stands
        /// for the base value (so PATH=%PATH%;X after PATH=A;%PATH% gives PATH=A;%PATH%;X). Variable
        /// names are compared ignoring case when <paramref name="ignoreCase"/> is set.
        /// Neither argument is changed.
        /// </summary>
        public static ModifiedEnvirionment Merge(ModifiedEnvirionment baseEnvironment, ModifiedEnvirionment overrides, bool ignoreCase)
        {
            if (baseEnvironment == null)
                return overrides?.Clone();
            var result = baseEnvironment.Clone();
            if (overrides == null)
                return result;

            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            foreach (var rec in overrides.Records ?? new List<Record>())
            {
                var existing = result.Records.FirstOrDefault(r => string.Equals(r.VariableName, rec.VariableName, comparison));
                if (existing == null)
                {
                    result.Records.Add(new Record(rec.VariableName, rec.Value));
                    continue;
                }

                string value = rec.Value ?? "";
                string token = "%" + rec.VariableName + "%";
                var merged = new StringBuilder();
                int pos = 0, idx;
                while ((idx = value.IndexOf(token, pos, comparison)) >= 0)
                {
                    merged.Append(value, pos, idx - pos).Append(existing.Value);
                    pos = idx + token.Length;
                }
                merged.Append(value, pos, value.Length - pos);
                existing.Value = merged.ToString();
            }

            if (overrides.EnvironmentSetupFiles != null)
            {
                if (result.EnvironmentSetupFiles == null)
                    result.EnvironmentSetupFiles = new List<string>();
                result.EnvironmentSetupFiles.AddRange(overrides.EnvironmentSetupFiles.Where(f => !result.EnvironmentSetupFiles.Contains(f)));
            }
            return result;
        }

        public override string ToString()
        {
            return string.Join("|", (Records ?? new List<Record>()).Select(r => r.ToString()));
        }
    }
}
