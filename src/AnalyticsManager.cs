/*
 * Builds one JSON usage record from a SectionLogic's picked geometry, options and preferences,
 * plus details of the run, and hands it to LicenseManager.SendUsageLog on a thread-pool task. The
 * record is put together by string interpolation, not by a serializer. Numbers are therefore
 * formatted with the invariant culture, and booleans are lower-cased, so the text stays valid
 * JSON. Any exception raised while gathering or formatting values is swallowed, and a completed
 * task is returned instead, so logging cannot interrupt the caller.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using Rhino;

namespace AutoSection
{
    public static class AnalyticsManager
    {
        /// <summary>
        /// Returns the send task, which callers may await or ignore. elapsedMs, isSuccess,
        /// errorMessage and trialDaysLeft go straight into the record. A null errorMessage throws
        /// at Replace and lands in the catch, so nothing is sent.
        /// </summary>
        public static Task LogAction(string actionType, SectionLogic logic, long elapsedMs = 0, bool isSuccess = true, string errorMessage = "", int trialDaysLeft = 0)
        {
            try
            {
                string topoType = "None";
                // topoType stays "None" when no topography is set. Any other geometry that is not
                // a Mesh, including a null result from Geometry(), is reported as "Brep".
                if (logic.PlannedTopo != null)
                {
                    topoType = logic.PlannedTopo.Geometry() is Rhino.Geometry.Mesh ? "Mesh" : "Brep";
                }

                // Every record carries the fixed license type "LITE".
                string licenseType = "LITE"; 
                
                // Lengths are summed in model units. Curve objects whose Curve() is null add
                // nothing.
                double totalLengthM = 0;
                if (logic.CuttingCurves != null)
                {
                    foreach (var obj in logic.CuttingCurves)
                    {
                        var crv = obj.Curve();
                        if (crv != null) totalLengthM += crv.GetLength();
                    }
                }
                
                // UnitScale gives the factor from the document's units to meters. For example,
                // 2500 mm of curves times 0.001 gives 2.5, which is written as "2.50".
                double unitScale = Rhino.RhinoMath.UnitScale(RhinoDoc.ActiveDoc.ModelUnitSystem, Rhino.UnitSystem.Meters);
                // F2 with the invariant culture always writes a period as the decimal separator. A
                // comma-decimal culture would otherwise split the number and break the JSON.
                string sectionLengthMStr = (totalLengthM * unitScale).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);


                string status = isSuccess ? "Success" : "Error";
                string machineId = LicenseManager.GetMachineId();
                string modelUnits = RhinoDoc.ActiveDoc.ModelUnitSystem.ToString();
                string rhinoVer = Rhino.RhinoApp.Version.Major.ToString();
                string timeMsStr = elapsedMs.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string textScaleStr = logic.TextScaleFactor.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string elevPointsStr = logic.ElevationPointCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string slopeTolStr = logic.SlopeTolerance.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string slopeWarnStr = logic.SlopeWarningThreshold.ToString(System.Globalization.CultureInfo.InvariantCulture);

                // water is true when at least one water element was picked. bool.ToString gives
                // "True" or "False", and ToLower turns these into the JSON literals true and
                // false.
                string waterStr = (logic.WaterElements.Count > 0).ToString().ToLower();
                string treesStr = logic.IncludeTrees.ToString().ToLower();
                string peopleStr = logic.IncludePeople.ToString().ToLower();
                string cyclistsStr = logic.IncludeCyclists.ToString().ToLower();
                string elevStr = logic.IncludeElevations.ToString().ToLower();
                string slopeStr = logic.IncludeSlopes.ToString().ToLower();
                string hatchStr = logic.IncludeHatch.ToString().ToLower();
                string gridStr = logic.IncludeGrid.ToString().ToLower();
                string tableStr = logic.IncludeEarthworkTable.ToString().ToLower();
                string showSlopeRatioStr = logic.ShowSlopeRatio.ToString().ToLower();
                string showSlopeArrowStr = logic.ShowSlopeArrow.ToString().ToLower();
                string warnSteepSlopeStr = logic.WarnSteepSlope.ToString().ToLower();
                // Quotes become apostrophes and line breaks are removed so the message stays
                // inside one JSON string literal; backslashes and other control characters are
                // escaped.
                string safeErrorMessage = JsonEncodedText.Encode(errorMessage.Replace("\"", "'").Replace("\n", " ").Replace("\r", ""), System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString();


                // Values other than the error message are spliced in without JSON escaping, so they
                // must already be free of quotes and backslashes for the result to parse.
                string json = $"{{" +
                              $"\"machineId\":\"{machineId}\"," +
                              $"\"licenseType\":\"{licenseType}\"," +
                              $"\"actionType\":\"{actionType}\"," +
                              $"\"status\":\"{status}\"," +
                              $"\"executionTimeMs\":{timeMsStr}," +
                              $"\"modelUnits\":\"{modelUnits}\"," +
                              $"\"rhinoVersion\":\"{rhinoVer}\"," +
                              $"\"pluginVersion\":\"1.0.0\"," +
                              $"\"sectionLengthM\":{sectionLengthMStr}," +
                              $"\"errorMessage\":\"{safeErrorMessage}\"," +
                              $"\"trialDaysLeft\":{trialDaysLeft}," +
                              $"\"featuresUsed\":{{" +
                                  $"\"water\":{waterStr}," +
                                  $"\"trees\":{treesStr}," +
                                  $"\"people\":{peopleStr}," +
                                  $"\"bicycles\":{cyclistsStr}," +
                                  $"\"elevations\":{elevStr}," +
                                  $"\"slopes\":{slopeStr}," +
                                  $"\"hatch\":{hatchStr}," +
                                  $"\"grid\":{gridStr}," +
                                  $"\"table\":{tableStr}" +
                              $"}}," +
                              $"\"geometryStats\":{{" +
                                  $"\"cuttingCurvesCount\":{logic.CuttingCurves.Count}," +
                                  $"\"treesCount\":{logic.TreeElements.Count}," +
                                  $"\"topoType\":\"{topoType}\"" +
                              $"}}," +
                              $"\"preferences\":{{" +
                                  $"\"textSize\":{textScaleStr}," +
                                  $"\"elevPoints\":{elevPointsStr}," +
                                  $"\"slopeTolerance\":{slopeTolStr}," +
                                  $"\"showSlopeRatio\":{showSlopeRatioStr}," +
                                  $"\"showSlopeArrow\":{showSlopeArrowStr}," +
                                  $"\"warnSteepSlope\":{warnSteepSlopeStr}," +
                                  $"\"slopeWarningThreshold\":{slopeWarnStr}" +
                              $"}}" +
                              $"}}";
                            
                // The send runs on the thread pool, so a slow connection does not block the
                // command. Exceptions thrown by SendUsageLog end up in the returned task, not in
                // this catch.
                return Task.Run(() => LicenseManager.SendUsageLog(json));
            }
            catch { }
            // Reached only when building the record threw.
            return Task.CompletedTask;
        }
    }
}
