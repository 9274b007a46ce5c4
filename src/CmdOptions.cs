/*
 * Declares the command-line options read by the CommandLine parser. A property keeps its
 * initializer value when its flag is absent, for example Mode 2 and Insp3DMode -1. Positional
 * arguments are collected in Others.
 */
using CommandLine;

namespace mireRa;

internal class CmdOptions
{
    [Option('o', "offline", Required = false, HelpText = "Offline Mode")]
    public bool OfflineMode { get; set; } = false;
    
    [Option('m', "mode", Required = false, HelpText = "Excetute mode. " +
                                                      "1:Insp 2:Teaching 3:Configuration 4:SV")]
    public int Mode { get;  set; } = 2;
    
    [Option('u', "user", Required = false, HelpText = "Username")]
    public string User { get;  set; } = "";
    
    [Option('s', "startmode", Required = false, HelpText = "Mode for Elravio3dStart")]
    public int Insp3DMode { get; set; } = -1;
    
    [Option('p', "prog", Required = false, HelpText = "Programname")]
    public string Prog { get; set; } = "";
    
    [Value(0, MetaName = "Others")]
    public IEnumerable<string> Others { get; set; }
}
