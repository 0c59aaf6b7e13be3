// Stand-in for the LabFusion multiplayer mod's API: modules and module message handlers.
// Called members only, written from the mod's calls.
using System;
using System.Collections.Generic;
using LabFusion.Network;

namespace LabFusion.SDK.Modules;

/// <summary>
/// Registering a module constructs it, stores it, runs OnModuleRegistered and prints it; handlers
/// are stored by type name, so registering a type again replaces the earlier one.
/// </summary>
public abstract class Module
{
    public abstract string Name { get; }
    public abstract string Author { get; }
    public abstract Version Version { get; }
    public abstract ConsoleColor Color { get; }

    protected virtual void OnModuleRegistered() { }

    internal void Register() => OnModuleRegistered();
}

public static class ModuleManager
{
    private static readonly List<Module> _modules = new List<Module>();

    public static void RegisterModule<T>() where T : Module, new()
    {
        var module = new T();
        _modules.Add(module);
        module.Register();
        Console.WriteLine($"[Fusion] module registered: {module.Name} {module.Version} by {module.Author}");
    }
}

public enum ExpectedReceiverType { Both, ClientsOnly }

public abstract class ModuleMessageHandler
{
    public virtual ExpectedReceiverType ExpectedReceiver => ExpectedReceiverType.Both;

    protected abstract void OnHandleMessage(ReceivedMessage received);

    internal void Handle(ReceivedMessage received) => OnHandleMessage(received);
}

public static class ModuleMessageManager
{
    private static readonly Dictionary<string, ModuleMessageHandler> _handlers = new Dictionary<string, ModuleMessageHandler>();

    public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => _handlers[typeof(T).Name] = new T();

    internal static bool TryGetHandler(string name, out ModuleMessageHandler handler) => _handlers.TryGetValue(name, out handler);
}
