using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Security.Permissions;
using System.Security.Principal;
using System.Security;
using Nordenex.Services;

namespace Nordenex.Modules
{
    public static class BXReflector
    {
        public static object CreateObject(string typeName)
        {
            return CreateObject(typeName, "", true);
        }

        /// <summary>
        /// An empty cacheKey falls back to typeName. A failed cache read is treated as a miss. A
        /// type that is not found is cached as null and then passed to Activator, which throws.
        /// </summary>
        public static object CreateObject(string typeName, string cacheKey, bool useCache)
        {
            if (string.IsNullOrEmpty(cacheKey)) { cacheKey = typeName; }
            Type type = null;
            if (useCache) 
            {
                try
                {
                    type = BXDataCache.GetCache(cacheKey) as Type;
                }
                catch
                {
                    type = null;
                }
            }
            if (type == null)
            {
                try
                {
                    type = FindType(typeName, true);
                    if (useCache) { BXDataCache.SetCache(cacheKey, type); }
                }
                catch { throw; }
            }
            return CreateObject(type);
        }

        public static object CreateObject(Type typeName)
        {
            return Activator.CreateInstance(typeName);
        }

        /// <summary>
        /// Create object instance by type and assembly name
        /// </summary>
        /// <param name="typeName">Type name</param>
        /// <param name="assemblyName">Assembly full name (might be null)</param>
        /// <param name="assignableTo">Must instance be cast-able to this type (might be null)</param>
        /// <returns>Object instance or null</returns>
        public static object CreateObject(string typeName, string assemblyName, Type assignableTo)
        {
            object instance = null;

            if (string.IsNullOrEmpty(typeName)) throw new ArgumentNullException("typeName");

            // Search-1: Searh for type within specified assembly
            if (!string.IsNullOrEmpty(assemblyName))
            {
                Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();

                foreach (Assembly asm in asms)
                {
                    // The FullName must match exactly, including version, culture and public key
                    // token.
                    if (asm.FullName == assemblyName)
                    {
                        Type[] types = null;
                        try
                        {
                            // Try get assembly types
                            types = asm.GetTypes();
                        }
                        catch (System.Reflection.ReflectionTypeLoadException ex)
                        {
                            // Incomplete type list, try to get list of types that successfully loaded
                            types = ex.Types;
                        }

                        // Only the first assembly with that name is searched. If the type is
                        // absent there, the search falls through to Search-2.
                        if (types == null)  // Assembly does not contain expected types, end
                            break;

                        foreach (Type t in types)
                        {
                            if (t != null && t.IsClass)
                                if ((assignableTo == null) || assignableTo.IsAssignableFrom(t))
                                    if (t.Name == typeName)
                                    {
                                        try
                                        {
                                            // The false argument lets non-public default
                                            // constructors be used. A MethodAccessException leaves
                                            // instance null, and the search then moves on or falls
                                            // through to the next step.
                                            instance = Activator.CreateInstance(t, false);
                                        }
                                        catch(MethodAccessException)
                                        {
                                        }
                                        // Only the first type whose name matches is tried in each
                                        // assembly, even if creating it failed.
                                        break;
                                    }
                        }
                        break;

                    }
                }
            }

            // Seacrh-2: Searh for type within all available assemblies
            if (instance == null)
            {
                // This also rescans the assembly already tried in Search-1.
                Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
                foreach (Assembly asm in asms)
                {
                    Type[] types = null;
                    try
                    {
                        types = asm.GetTypes();
                    }
                    catch (System.Reflection.ReflectionTypeLoadException ex)
                    {
                        types = ex.Types;
                    }
                    if (types != null)
                        foreach (Type t in types)
                        {
                            if (t != null && t.IsClass)
                                if ((assignableTo == null) || assignableTo.IsAssignableFrom(t))
                                    if (t.Name == typeName)
                                    {
                                        try
                                        {
                                            instance = Activator.CreateInstance(t, false);
                                        }
                                        catch (MethodAccessException)
                                        {
                                        }
                                        break;
                                    }
                        }
                    if (instance != null)
                        break;
                }
            }
            return instance; 
        }

        /// <summary>
        /// Create object instance by type and assembly name
        /// </summary>
        /// <param name="typeName">Type name</param>
        /// <param name="assemblyName">Assembly full name (might be null)</param>
        /// <returns>Instance of specified type</returns>
        public static T CreateObject<T>(string typeName, string assemblyName)
        {
            T instance = default(T);
            Type assignableTo = typeof(T);

            if (string.IsNullOrEmpty(typeName)) throw new ArgumentNullException("typeName");

            // Search-1: Searh for type within specified assembly
            if (!string.IsNullOrEmpty(assemblyName))
            {
                Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();

                foreach (Assembly asm in asms)
                {
                    if (asm.FullName == assemblyName)
                    {
                        Type[] types = null;
                        try
                        {
                            // Try get assembly types
                            types = asm.GetTypes();
                        }
                        catch (System.Reflection.ReflectionTypeLoadException ex)
                        {
                            // Incomplete type list, try to get list of types that successfully loaded
                            types = ex.Types;
                        }

                        if (types == null)  // Assembly does not contain expected types, end
                            break;

                        foreach (Type t in types)
                        {
                            if (t != null && t.IsClass && assignableTo.IsAssignableFrom(t) && (t.Name == typeName || t.FullName == typeName))
                            {
                                try
                                {
                                    instance = (T)Activator.CreateInstance(t, false);
                                }
                                catch (MethodAccessException)
                                {
                                }
                                break;
                            }
                        }
                        break;

                    }
                }
            }

            // Seacrh-2: Searh for type within all available assemblies
            if (instance == null)
            {
                Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
                foreach (Assembly asm in asms)
                {
                    Type[] types = null;
                    try
                    {
                        types = asm.GetTypes();
                    }
                    catch (System.Reflection.ReflectionTypeLoadException ex)
                    {
                        types = ex.Types;
                    }
                    if (types != null)
                        foreach (Type t in types)
                        {
                            if (t != null && t.IsClass && assignableTo.IsAssignableFrom(t) && (t.Name == typeName || t.FullName == typeName))
                            {
                                try
                                {
                                    instance = (T)Activator.CreateInstance(t, false);
                                }
                                catch (MethodAccessException)
                                {
                                }
                                break;
                            }
                        }
                    if (instance != null)
                        break;
                }
            }
            return instance;
        }

        /// <summary>
        /// Find type by name in all available assemblies
        /// </summary>
        /// <param name="typeName">Type name (might include namespace)</param>
        /// <param name="ignoreCase">Use case-indifferent comparision</param>
        /// <returns>Type instance or null</returns>
        public static Type FindType(string typeName, bool ignoreCase)
        {
            Type resultType = null;

            if (string.IsNullOrEmpty(typeName)) throw new ArgumentNullException("typeName");

            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
            // "Reverse" search algorithm. This is needed for assemblies dinamically
            // created in the Default AppDomain (like ASPX dll's). They always loaded last.
            // So if one have two assemblies having the types with the same names -
            // it means that one of them is dinamically loaded and there is a great chanse that we need it.
            for (int i = asms.Length - 1; i >= 0; i--)
            {
                resultType = asms[i].GetType(typeName, false, ignoreCase);
                if (resultType != null)
                    return resultType;
            }
            return resultType;
        }

        /// <summary>
        /// Traverse all available assemblies for all types derived from specified type
        /// </summary>
        public static List<Type> FindChildTypes(Type parentType)
        {
            return FindChildTypes(parentType, false);
        }

        /// <summary>
        /// IsSubclassOf excludes parentType itself and returns no implementers of an interface.
        /// nonGacOnly skips assemblies loaded from the GAC.
        /// </summary>
        public static List<Type> FindChildTypes(Type parentType, bool nonGacOnly)
        {
            List<Type> children = new List<Type>();

            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();

            foreach (Assembly asm in asms)
            {
                if (nonGacOnly && asm.GlobalAssemblyCache)
                    continue;

                Type[] types = null;
                try
                {
                    // Try get assembly types
                    types = asm.GetTypes();
                }
                catch (System.Reflection.ReflectionTypeLoadException ex)
                {
                    // Incomplete type list, try to get list of types that successfully loaded
                    types = ex.Types;  
                }

                if(types != null)
                    // Check each type - find parentType derived ones
                    foreach (Type t in types)
                        if (t != null && t.IsSubclassOf(parentType))
                            children.Add(t);
            }

            return children;
        }
    }
}
