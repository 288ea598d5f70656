// Stand-in for the host game's console: commands are the ConsoleCmdAbstract classes of the loaded
// assemblies, and a typed line runs the one whose getCommands() holds its first word. Output
// prints the line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

public struct CommandSenderInfo
{
}

public abstract class ConsoleCmdAbstract
{
    public abstract string[] getCommands();
    public abstract string getDescription();
    public virtual string getHelp() => null;
    public abstract void Execute(List<string> _params, CommandSenderInfo _senderInfo);
}

public class SdtdConsole : SingletonMonoBehaviour<SdtdConsole>
{
    private List<ConsoleCmdAbstract> commands;
    private List<string> output;

    public void Output(string _line)
    {
        Console.WriteLine(_line);
        output?.Add(_line);
    }

    /// <summary>Runs one typed line and gives the lines it printed.</summary>
    public List<string> ExecuteSync(string _command, ClientInfo _cInfo)
    {
        output = new List<string>();
        string[] words = (_command ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        ConsoleCmdAbstract cmd = words.Length == 0 ? null
            : GetCommands().FirstOrDefault(c => c.getCommands().Contains(words[0], StringComparer.OrdinalIgnoreCase));
        if (cmd == null)
            Output("*** ERROR: unknown command '" + (words.Length == 0 ? string.Empty : words[0]) + "'");
        else
            cmd.Execute(words.Skip(1).ToList(), new CommandSenderInfo());
        List<string> lines = output;
        output = null;
        return lines;
    }

    private List<ConsoleCmdAbstract> GetCommands()
    {
        if (commands != null) return commands;
        commands = new List<ConsoleCmdAbstract>();
        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            foreach (Type t in types)
            {
                if (t.IsAbstract || !typeof(ConsoleCmdAbstract).IsAssignableFrom(t) || t.GetConstructor(Type.EmptyTypes) == null)
                    continue;
                commands.Add((ConsoleCmdAbstract)Activator.CreateInstance(t));
            }
        }
        return commands;
    }
}
