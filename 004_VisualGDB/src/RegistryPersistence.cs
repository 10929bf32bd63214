/*
 * Copies an object's public fields to and from a registry key by reflection. Int, bool, enum and
 * string fields map to values named after the field, with bools stored as 0 or 1. Fields whose
 * types come from the object's, the declaring type's or the given assembly, or that carry ClassTag
 * or ClassLabel, recurse into a subkey of the same name. Saving deletes values equal to the
 * defaults, and an unsupported field type throws when met.
 */
using System;
using System.Linq;

public static class RegistryPersistence
{
    public static void LoadFromRegistry(object obj, Microsoft.Win32.RegistryKey key, System.Reflection.Assembly currentAssembly)
    {
        // A missing key, such as a subkey that OpenSubKey did not find, leaves the object
        // unchanged.
        if (key == null)
            return;

        foreach (var f in obj.GetType().GetFields())
        {
            if (f.IsStatic)
                continue;

            Type fieldType = f.FieldType;
            // Enums must be stored as DWORD ints; a value of any other stored type is ignored.
            if (fieldType.IsEnum)
            {
                object v = key.GetValue(f.Name);
                if (v is int)
                    f.SetValue(obj, (int)v);
            }

            if (fieldType.IsClass || fieldType.IsValueType) //Other class containing registry fields - handle recursively
            {
                // The current field value is loaded in place from the subkey, then written back.
                // Writing it back matters for structs, because GetValue returns a boxed copy.
                if (fieldType.Assembly == obj.GetType().Assembly || fieldType.Assembly == f.DeclaringType.Assembly || fieldType.Assembly == currentAssembly ||
                    fieldType.IsEnum || HasExcludedAttribute(fieldType))
                {
                    object subkey = f.GetValue(obj);
                    if (subkey != null)
                        using (var sk = key.OpenSubKey(f.Name))
                            LoadFromRegistry(subkey, sk, currentAssembly);
                    f.SetValue(obj, subkey);
                    continue;
                }
            }

            // An absent value keeps the field's current value. Int and bool fields need a DWORD,
            // and bool treats any nonzero value as true.
            object rawData = key.GetValue(f.Name);
            if (rawData != null)
            {
                if (fieldType == typeof(int))
                {
                    if (rawData is int)
                        f.SetValue(obj, (int)rawData);
                }
                else if (fieldType == typeof(bool))
                {
                    if (rawData is int)
                        f.SetValue(obj, ((int)rawData)!=0);
                }
                else if (fieldType == typeof(string))
                {
                    f.SetValue(obj, rawData.ToString());
                }
                else throw new Exception(string.Format("Cannot load field {0} of unsupported type {1}", f.Name, f.DeclaringType));
            }
        }
    }


    /// <summary>
    /// defaultsObject should share obj's type, because the same FieldInfo reads both objects. A
    /// field equal to its default is deleted rather than written.
    /// </summary>
    public static void SaveToRegistry(object obj, Microsoft.Win32.RegistryKey key, System.Reflection.Assembly currentAssembly, object defaultsObject = null)
    {
        if (key == null)
            return;

        foreach (var f in obj.GetType().GetFields())
        {
            Type fieldType = f.FieldType;
            if (fieldType.IsEnum || fieldType == typeof(int))
            {
                // Unboxing assumes an int-backed enum. For example, a value of 3 with a default of
                // 3 deletes the value, so a later load keeps the field's initialized value.
                int val = (int)f.GetValue(obj);
                if (defaultsObject != null && (int)f.GetValue(defaultsObject) == val)
                    key.DeleteValue(f.Name, false);
                else key.SetValue(f.Name, val);
            }
            else
            {
                if (fieldType.IsClass || fieldType.IsValueType) //Other class containing registry fields - handle recursively
                {
                    if (fieldType.Assembly == obj.GetType().Assembly || fieldType.Assembly == f.DeclaringType.Assembly || fieldType.Assembly == currentAssembly ||
                        fieldType.IsEnum || HasExcludedAttribute(fieldType))
                    {
                        object subObj = f.GetValue(obj);
                        if (subObj == null)
                            continue;

                        object subDefaultObj = null;
                        // For classes, a fresh instance from the parameterless constructor
                        // supplies the defaults and wins over the caller's defaults. Structs, and
                        // classes without such a constructor, fall back to this field of
                        // defaultsObject.
                        if (fieldType.IsClass)      //Take defaults from a default-constructed instance when possible
                        {
                            var ctor = fieldType.GetConstructor(new Type[0]);
                            if (ctor != null)
                                subDefaultObj = ctor.Invoke(new object[0]);
                        }
                        if (subDefaultObj == null && defaultsObject != null)        //Otherwise, just use supplied value from passed defaultObject.
                            subDefaultObj = f.GetValue(defaultsObject);

                        using (var sk = key.CreateSubKey(f.Name))
                            SaveToRegistry(subObj, sk, currentAssembly, subDefaultObj);
                        continue;
                    }
                }

                if (fieldType == typeof(bool))
                {
                    bool val = (bool)f.GetValue(obj);
                    if (defaultsObject != null && (bool)f.GetValue(defaultsObject) == val)
                        key.DeleteValue(f.Name, false);
                    else key.SetValue(f.Name, val ? 1 : 0);
                }
                else if (fieldType == typeof(string))
                {
                    string val = (string)f.GetValue(obj);
                    // A null string deletes the value, so a later load leaves the field's
                    // initializer in place.
                    if (val == null || (defaultsObject != null && (string)f.GetValue(defaultsObject) == val))
                        key.DeleteValue(f.Name, false);
                    else key.SetValue(f.Name, val);
                }
                else throw new Exception(string.Format("Cannot save field {0} of unsupported type {1}", f.Name, f.DeclaringType));
            }
        }
    }

    /// <summary>
    /// Looks only at attributes declared on the type itself, not inherited ones. Such types recurse
    /// even when they come from other assemblies.
    /// </summary>
    public static bool HasExcludedAttribute(Type fieldType)
    {
        return fieldType.GetCustomAttributes(false).Any(a => a is ClassTagAttribute || a is ClassLabelAttribute);
    }
}
