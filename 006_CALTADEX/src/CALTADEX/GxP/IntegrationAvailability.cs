/*
 * Decides whether an integration may be launched on a project, given the project's current state.
 * IsAvailable matches the integration's Collection and Function (or App) against a fixed table.
 * Each arm names its allowed states as a comma-separated string, which PS parses through
 * parseStates and tests against the project's state. The token *ROCO stands for the whole of
 * GxPEventOperations.ReadonlyCheckoutStates. An integration with no matching arm throws
 * NotImplementedException, so an integration can be offered only once it has a row here.
 */
using System;
using System.Linq;
using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP
{

/// <summary>
/// Holds no state. The allowed states are parsed from strings on every call, so a misspelt state
/// name surfaces only when its arm is evaluated, as an exception from Enum.Parse. The
/// image-analysis collections share one pattern: Analyze and Edit Image need CheckedOut, and
/// Inspect also allows QCCheckedOut and the readonly checkout states. Calibrate, Apply Calibration
/// and Create Multiplex allow CheckedOut or QCCheckedOut. Reports and Export Calibration allow the
/// readonly checkout states plus Active, Complete and AwaitingSignoff, and View allows only the
/// readonly checkout states. The TEER96, MIPAR and DEWESOFT arms also admit EmptyCheckedOut where
/// listed, and DEWESOFT Measure allows nothing else.
/// </summary>
public static class IntegrationAvailability
{
    /// <summary>
    /// Returns true if the selected integration can be launched on the selected project.  Currently this is only influenced by project status (checked out, readonly, etc).
    /// </summary>
    /// <param name="i">integration</param>
    /// <param name="p">project</param>
    public static bool IsAvailable(CFR.Integration i, GxPProjectLog? p)
    {
        // Arms are tried from top to bottom and the first match wins. Collection and Function must
        // equal the pattern's strings exactly, with case counted. For TEER96, any function other
        // than Analyze whose App is TEER96 takes the App arm. The Debug:WorkingFolder arm is
        // therefore reached only when App is not TEER96. The Explorer arm returns true in any
        // project state, but only after every Collection arm above it has failed to match.
        return i switch
        {
            { Collection: "SpotMap", Function: "Analyze" }                              => PS(p, "CheckedOut"), 
            { Collection: "SpotMap", Function: "Inspect" }                              => PS(p, "CheckedOut, QCCheckedOut, *ROCO"), 
            { Collection: "SpotMap", Function: "Analysis Report" }                      => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),
            { Collection: "SpotMap", Function: "View" }                                 => PS(p, "*ROCO"),
            { Collection: "SpotMap", Function: "Calibrate" }                            => PS(p, "CheckedOut, QCCheckedOut"),
            { Collection: "SpotMap", Function: "Calibration Report" }                    => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),
            { Collection: "SpotMap", Function: "Apply Calibration" }                     => PS(p, "CheckedOut, QCCheckedOut"),
            { Collection: "SpotMap", Function: "Export Calibration" }                    => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),
            
            { Collection: "CLIQS", Function: "Analyze" }                              => PS(p, "CheckedOut"), 
            { Collection: "CLIQS", Function: "Inspect" }                              => PS(p, "CheckedOut, QCCheckedOut, *ROCO"), 
            { Collection: "CLIQS", Function: "Analysis Report" }                      => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),
            { Collection: "CLIQS", Function: "View" }                                 => PS(p, "*ROCO"),
            { Collection: "CLIQS", Function: "Calibrate" }                            => PS(p, "CheckedOut, QCCheckedOut"),
            { Collection: "CLIQS", Function: "Calibration Report" }                    => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),
            { Collection: "CLIQS", Function: "Apply Calibration" }                     => PS(p, "CheckedOut, QCCheckedOut"),
            { Collection: "CLIQS", Function: "Export Calibration" }                    => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),
            
            { Collection: "PhoretixArray", Function: "Analyze" }                       => PS(p, "CheckedOut"), 
            { Collection: "PhoretixArray", Function: "Inspect" }                       => PS(p, "CheckedOut, QCCheckedOut, *ROCO"), 
            { Collection: "PhoretixArray", Function: "Edit Image" }                    => PS(p, "CheckedOut"),
            { Collection: "PhoretixArray", Function: "Analysis Report" }               => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),
            { Collection: "PhoretixArray", Function: "Create Multiplex" }              => PS(p, "CheckedOut, QCCheckedOut"), 
            { Collection: "PhoretixArray", Function: "View" }                          => PS(p, "*ROCO"), 
            { Collection: "PhoretixArray", Function: "Calibrate" }                     => PS(p, "CheckedOut, QCCheckedOut"),
            { Collection: "PhoretixArray", Function: "Calibration Report" }             => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),
            { Collection: "PhoretixArray", Function: "Apply Calibration" }              => PS(p, "CheckedOut, QCCheckedOut"),
            { Collection: "PhoretixArray", Function: "Export Calibration" }             => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),

            { Collection: "PhoretixToolbox", Function: "Analyze" }                     => PS(p, "CheckedOut"), 
            { Collection: "PhoretixToolbox", Function: "Inspect" }                     => PS(p, "CheckedOut, QCCheckedOut, *ROCO"),       
            { Collection: "PhoretixToolbox", Function: "Edit Image" }                  => PS(p, "CheckedOut"),
            { Collection: "PhoretixToolbox", Function: "Analysis Report" }             => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),
            { Collection: "PhoretixToolbox", Function: "Create Multiplex" }            => PS(p, "CheckedOut, QCCheckedOut"),     
            { Collection: "PhoretixToolbox", Function: "View" }                        => PS(p, "*ROCO"),      
            { Collection: "PhoretixToolbox", Function: "Calibrate" }                   => PS(p, "CheckedOut, QCCheckedOut"),
            { Collection: "PhoretixToolbox", Function: "Calibration Report" }           => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),
            { Collection: "PhoretixToolbox", Function: "Apply Calibration" }            => PS(p, "CheckedOut, QCCheckedOut"),     
            { Collection: "PhoretixToolbox", Function: "Export Calibration" }           => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),
            
            { Collection: "Phoretix1D", Function: "Analyze" }                      => PS(p, "CheckedOut"), 
            { Collection: "Phoretix1D", Function: "Inspect" }                      => PS(p, "CheckedOut, QCCheckedOut, *ROCO"),       
            { Collection: "Phoretix1D", Function: "Edit Image" }                   => PS(p, "CheckedOut"),
            { Collection: "Phoretix1D", Function: "Analysis Report" }              => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),
            { Collection: "Phoretix1D", Function: "Create Multiplex" }             => PS(p, "CheckedOut, QCCheckedOut"),    
            { Collection: "Phoretix1D", Function: "View" }                         => PS(p, "*ROCO"),      
            { Collection: "Phoretix1D", Function: "Calibrate" }                    => PS(p, "CheckedOut, QCCheckedOut"),
            { Collection: "Phoretix1D", Function: "Calibration Report" }            => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),
            { Collection: "Phoretix1D", Function: "Apply Calibration" }             => PS(p, "CheckedOut, QCCheckedOut"),    
            { Collection: "Phoretix1D", Function: "Export Calibration" }            => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),

            { Collection: "PhoretixColony", Function: "Analyze" }                    => PS(p, "CheckedOut"), 
            { Collection: "PhoretixColony", Function: "Inspect" }                    => PS(p, "CheckedOut, QCCheckedOut, *ROCO"),       
            { Collection: "PhoretixColony", Function: "Edit Image" }                 => PS(p, "CheckedOut"),
            { Collection: "PhoretixColony", Function: "Analysis Report" }            => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),
            { Collection: "PhoretixColony", Function: "Create Multiplex" }           => PS(p, "CheckedOut, QCCheckedOut"),    
            { Collection: "PhoretixColony", Function: "View" }                       => PS(p, "*ROCO"),      
            { Collection: "PhoretixColony", Function: "Calibrate" }                  => PS(p, "CheckedOut, QCCheckedOut"),
            { Collection: "PhoretixColony", Function: "Calibration Report" }          => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),
            { Collection: "PhoretixColony", Function: "Apply Calibration" }           => PS(p, "CheckedOut, QCCheckedOut"),    
            { Collection: "PhoretixColony", Function: "Export Calibration" }          => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),

            { Collection: "AzureSpotPro", Function: "Analyze" }                => PS(p, "CheckedOut"),     
            { Collection: "AzureSpotPro", Function: "Inspect" }                => PS(p, "CheckedOut, QCCheckedOut, *ROCO"),
            { Collection: "AzureSpotPro", Function: "Analysis Report" }        => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),  
            { Collection: "AzureSpotPro", Function: "Create Multiplex" }       => PS(p, "CheckedOut, QCCheckedOut"),    
            { Collection: "AzureSpotPro", Function: "View" }                  => PS(p, "*ROCO"),      
            { Collection: "AzureSpotPro", Function: "Calibrate" }             => PS(p, "CheckedOut, QCCheckedOut"),
            { Collection: "AzureSpotPro", Function: "Calibration Report" }     => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),
            { Collection: "AzureSpotPro", Function: "Apply Calibration" }      => PS(p, "CheckedOut, QCCheckedOut"),    
            { Collection: "AzureSpotPro", Function: "Export Calibration" }     => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),

            { Collection: "IQTL10", Function: "Analyze" }                      => PS(p, "CheckedOut"), 
            { Collection: "IQTL10", Function: "Analysis Report" }              => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),
            { Collection: "IQTL10", Function: "Create Multiplex" }             => PS(p, "CheckedOut, QCCheckedOut"),    
            { Collection: "IQTL10", Function: "View" }                         => PS(p, "*ROCO"),      
            { Collection: "IQTL10", Function: "Inspect" }                      => PS(p, "CheckedOut, QCCheckedOut, *ROCO"),       

            { Collection: "IQTL11", Function: "Analyze" }                      => PS(p, "CheckedOut"), 
            { Collection: "IQTL11", Function: "Analysis Report" }              => PS(p, "*ROCO, Active, Complete, AwaitingSignoff"),
            { Collection: "IQTL11", Function: "Create Multiplex" }             => PS(p, "CheckedOut, QCCheckedOut"),    
            { Collection: "IQTL11", Function: "View" }                         => PS(p, "*ROCO"),      
            { Collection: "IQTL11", Function: "Inspect" }                      => PS(p, "CheckedOut, QCCheckedOut, *ROCO"),       

            { Collection: "TEER96", Function: "Analyze" }                      => PS(p, "CheckedOut, *ROCO"), 
            { Collection: "TEER96", App: "TEER96" }                            => PS(p, "EmptyCheckedOut, CheckedOut, QCCheckedOut"),
            { Collection: "TEER96", Function: "Debug:WorkingFolder" }          => PS(p, "CheckedOut, QCCheckedOut, *ROCO, EmptyCheckedOut"),

            { Collection: "MIPAR", Function: "Analyze" }                       => PS(p, "CheckedOut, EmptyCheckedOut"), 
            { Collection: "MIPAR", Function: "Review" }                        => PS(p, "*ROCO"), 
            { Collection: "MIPAR", Function: "Debug:WorkingFolder" }           => PS(p, "CheckedOut, QCCheckedOut, *ROCO, EmptyCheckedOut"),
            { Collection: "DEWESOFT", Function: "Analyze" }                    => PS(p, "CheckedOut, EmptyCheckedOut"),
            { Collection: "DEWESOFT", Function: "View" }                       => PS(p, "*ROCO"), 
            { Collection: "DEWESOFT", Function: "Measure" }                    => PS(p, "EmptyCheckedOut"),
            { Collection: "DEWESOFT", Function: "WorkingFolder" }               => PS(p, "CheckedOut, EmptyCheckedOut, *ROCO"),
            { App: "Explorer" }                                                => true,

            _ => throw new NotImplementedException($"Unknown availability for {i.Collection}.{i.App}.{i.Function}")
        };
    }
    
    /// <summary>
    /// True when the project's current state appears in the parsed list. Example: for Inspect,
    /// "CheckedOut, QCCheckedOut, *ROCO" becomes CheckedOut, QCCheckedOut and then each readonly
    /// checkout state. A project in QCCheckedOut passes, and one in Complete fails.
    /// </summary>
    private static bool PS(GxPProjectLog p, string states) => parseStates(states).Contains(p.project.state);
        
    /// <summary>
    /// Splits on commas and trims each name, so spaces after the commas do no harm. *ROCO is
    /// expanded in place to the readonly checkout states. Every other token goes through
    /// Enum.Parse, which is case-sensitive here and throws ArgumentException for a name that
    /// GxPProjectState lacks. Duplicates are kept, which does not change the Contains test.
    /// Example: "CheckedOut, EmptyCheckedOut" yields exactly those two states.
    /// </summary>
    private static GxPProjectState[] parseStates(string input) =>
        input.Split(",").Select(s => s.Trim()).SelectMany(s => s == "*ROCO" ? GxPEventOperations.ReadonlyCheckoutStates : [ (GxPProjectState)Enum.Parse(typeof(GxPProjectState), s) ]).ToArray();
    
}

}
