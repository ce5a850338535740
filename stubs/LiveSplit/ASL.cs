// Stand-in for LiveSplit's ASL engine: reads a script's blocks and runs them, compiled with CodeDom.
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using LiveSplit.Model;
using Microsoft.CSharp;

namespace LiveSplit.ASL
{
public class ASLMethod
{
    internal MethodInfo Method;
    public bool IsEmpty
    {
        get { return Method == null; }
    }
}

public class ASLScript
{
    public class Methods
    {
        public ASLMethod startup, shutdown, init, exit, update, start, split, reset, isLoading, gameTime;
    }

    public double RefreshRate = 60;
    string processName;
    Methods methods = new Methods();
    ExpandoObject vars = new ExpandoObject();
    Process game;

    internal ASLScript(string processName, Type compiled)
    {
        this.processName = processName;
        foreach (FieldInfo field in typeof(Methods).GetFields())
            field.SetValue(methods, new ASLMethod { Method = compiled.GetMethod(field.Name) });
    }
    object Run(ASLMethod method, LiveSplitState state)
    {
        if (method.IsEmpty)
            return null;
        object[] args = { state, game, vars, RefreshRate };
        object result = method.Method.Invoke(null, args);
        RefreshRate = (double)args[3];
        return result;
    }
    public void RunStartup(LiveSplitState state)
    {
        Run(methods.startup, state);
    }
    public void RunShutdown(LiveSplitState state)
    {
        Run(methods.shutdown, state);
    }
    public void Update(LiveSplitState state)
    {
        if (game == null)
        {
            Process[] found = Process.GetProcessesByName(processName);
            if (found.Length == 0)
                return;
            game = found[0];
            Run(methods.init, state);
        }
        else if (game.HasExited)
        {
            Run(methods.exit, state);
            game = null;
            return;
        }
        if (Equals(Run(methods.update, state), false))
            return;
        TimerModel model = new TimerModel { CurrentState = state };
        if (state.CurrentPhase == TimerPhase.NotRunning)
        {
            if (Equals(Run(methods.start, state), true))
                model.Start();
            return;
        }
        object loading = Run(methods.isLoading, state);
        if (loading != null)
            state.IsGameTimePaused = (bool)loading;
        object gameTime = Run(methods.gameTime, state);
        if (gameTime is TimeSpan)
            state.SetGameTime((TimeSpan)gameTime);
        if (Equals(Run(methods.reset, state), true))
            model.Reset(true);
        else if (Equals(Run(methods.split, state), true))
            model.Split();
    }
}

public static class ASLParser
{
    static readonly Regex Block = new Regex(
        @"\G(?:\s|//.*|/\*[\s\S]*?\*/)*(?:$|(\w+)\s*(?:\(\s*""([^""]*)""[^)]*\))?\s*\{)");

    public static ASLScript Parse(string code)
    {
        string processName = null;
        string source = "using System; using System.Diagnostics; using LiveSplit.Model; public static class Script {";
        int at = 0;
        Match head;
        while ((head = Block.Match(code, at)).Groups[1].Success)
        {
            string name = head.Groups[1].Value;
            int depth = 1, end = head.Index + head.Length;
            for (at = end; depth > 0; at++)
            {
                if (at == code.Length)
                    throw new FormatException("Unbalanced braces in block " + name);
                depth += code[at] == '{' ? 1 : code[at] == '}' ? -1 : 0;
            }
            // Of the state block only the process name in its parentheses is kept. LiveSplit's ASL
            // also reads the memory paths declared inside the block into current and old values,
            // which this stub drops. Each compiled block here gets only timer, game, vars and
            // refreshRate.
            if (name == "state")
                processName = head.Groups[2].Value;
            else if (typeof(ASLScript.Methods).GetField(name) == null)
                throw new FormatException("Unknown block " + name);
            else
                source += "\npublic static dynamic " + name
                    + "(LiveSplitState timer, Process game, dynamic vars, ref double refreshRate) {\n#line 1 \""
                    + name + "\"\n" + code.Substring(end, at - 1 - end) + "\nreturn null; }";
        }
        if (!head.Success)
            throw new FormatException("Unbalanced braces or unexpected text at line "
                + code.Substring(0, at).Split('\n').Length);
        CompilerParameters options = new CompilerParameters(new[] {
            "System.dll", "System.Core.dll", "Microsoft.CSharp.dll", typeof(ASLScript).Assembly.Location })
            { GenerateInMemory = true };
        CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(
            options, source + "}");
        if (results.Errors.HasErrors)
            throw new FormatException(string.Join("\n", results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning)));
        return new ASLScript(processName, results.CompiledAssembly.GetType("Script"));
    }
}
}
