using Demuxer.Sdk.Composition.Modules;

namespace Demuxer.Sdk.Composition.Dependencies;

/// <summary>
/// A declared module whose dependencies were left out of the composition.
/// </summary>
/// <param name="moduleName">The module that declared the dependency.</param>
/// <param name="missingDependencyName">The dependency that was left out.</param>
public sealed class ModuleDependencyException(string moduleName, string missingDependencyName)
    : Exception($"Module '{moduleName}' depends on module '{missingDependencyName}', which was not included in the composition.")
{
    /// <summary>
    /// The module that declared the dependency.
    /// </summary>
    public string ModuleName { get; } = moduleName;

    /// <summary>
    /// The dependency that was left out.
    /// </summary>
    public string MissingDependencyName { get; } = missingDependencyName;
}

/// <summary>
/// A set of modules whose dependencies form a cycle, in dependency order.
/// </summary>
/// <param name="moduleNames">The modules forming the cycle; each depends on the next, and the last is the first again.</param>
public sealed class ModuleCycleException(IReadOnlyCollection<string> moduleNames)
    : Exception($"A dependency cycle was found between modules: {string.Join(" -> ", moduleNames)}.")
{
    /// <summary>
    /// The modules forming the cycle, in dependency order; each depends on the next, and the last is the first again.
    /// </summary>
    public IReadOnlyCollection<string> ModuleNames { get; } = moduleNames;
}

/// <summary>
/// The same module name declared for two different modules.
/// </summary>
/// <param name="moduleName">The name both modules claim.</param>
public sealed class DuplicateModuleNameException(string moduleName)
    : Exception($"Two different modules declare the same name '{moduleName}'.")
{
    /// <summary>
    /// The name both modules claim.
    /// </summary>
    public string ModuleName { get; } = moduleName;
}

internal static class ModuleSorter
{
    /// <summary>
    /// Orders modules dependencies-first, checking every declaration along the way.
    /// </summary>
    /// <param name="modules">The declared modules, in no particular order.</param>
    /// <exception cref="DuplicateModuleNameException">
    /// Two different modules declare the same name. <i>The same module twice is tolerated:</i>
    /// modules are compared after both have been unwrapped with <c>ModuleDecorator.Unwrap</c>,
    /// not by their <c>Name</c> on its own.
    /// </exception>
    /// <exception cref="ModuleDependencyException">
    /// A module depends on one that was left out, whatever the order.
    /// </exception>
    /// <exception cref="ModuleCycleException">
    /// The declared dependencies form a cycle.
    /// </exception>
    public static IReadOnlyList<IModule> Sort(IReadOnlyCollection<IModule> modules)
    {
        // Keeps first-seen order, which the final visit follows, so modules with no dependency
        // between them keep their declared order.
        var declared = new List<IModule>();
        // Names are compared with the default comparer, so they are case-sensitive.
        var byName = new Dictionary<string, IModule>();

        foreach (IModule module in modules)
        {
            if (byName.TryGetValue(module.Name, out IModule? existing))
            {
                // The same module, wrapped or not, may be declared twice; only its first
                // declaration is kept.
                if (!ReferenceEquals(ModuleDecorator.Unwrap(existing), ModuleDecorator.Unwrap(module)))
                {
                    throw new DuplicateModuleNameException(module.Name);
                }

                continue;
            }

            byName.Add(module.Name, module);
            declared.Add(module);
        }

        // Every dependency is checked before any sorting, so a missing module is reported even
        // when a cycle also exists.
        foreach (IModule module in declared)
        {
            foreach (string dependencyName in module.DependsOn)
            {
                if (!byName.ContainsKey(dependencyName))
                {
                    throw new ModuleDependencyException(module.Name, dependencyName);
                }
            }
        }

        var sorted = new List<IModule>();
        var visitStateByName = new Dictionary<string, VisitState>();
        var path = new List<string>();

        foreach (IModule module in declared)
        {
            Visit(module, byName, visitStateByName, path, sorted);
        }

        return sorted;
    }

    private static void Visit(
        IModule module,
        IReadOnlyDictionary<string, IModule> modulesByName,
        Dictionary<string, VisitState> visitStateByName,
        List<string> path,
        List<IModule> sorted)
    {
        // Visiting means the module is on the current path, so reaching it again closes a cycle;
        // Visited means it is already in sorted.
        if (visitStateByName.TryGetValue(module.Name, out VisitState state))
        {
            if (state is VisitState.Visiting)
            {
                int cycleStart = path.IndexOf(module.Name);
                // The path from the module's first appearance, closed with its name again: A
                // depending on B and B on A gives A -> B -> A.
                throw new ModuleCycleException([.. path.Skip(cycleStart), module.Name]);
            }

            return;
        }

        visitStateByName[module.Name] = VisitState.Visiting;
        path.Add(module.Name);

        foreach (string dependencyName in module.DependsOn)
        {
            // The indexer cannot miss, since Sort checked every dependency name; recursion goes as
            // deep as the longest dependency chain.
            Visit(modulesByName[dependencyName], modulesByName, visitStateByName, path, sorted);
        }

        path.RemoveAt(path.Count - 1);
        visitStateByName[module.Name] = VisitState.Visited;
        // Added only after all its dependencies, so each module comes after everything it depends
        // on.
        sorted.Add(module);
    }

    private enum VisitState
    {
        Visiting,
        Visited,
    }
}
