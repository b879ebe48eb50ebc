/*
 * Creates the exchanger for a code key by looking up the logic configured for that key on the
 * mandator and choosing the matching class. Each class is given the mandator, code key and
 * qualification id. Unknown or unconfigured keys, an unhandled logic value and constructor
 * failures are all logged as fatal and rethrown, so the method never returns null.
 */
using System;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Model.Exchangers;
using Veldabex.Export;

namespace PrilaVia {
    public class ExchangeFactory {
        private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(ExchangeFactory));


        /// <summary>
        /// Maybe usefull for funtions for testing issues etc, but not for the main functionality!!! Can be used, but should be avoided
        /// </summary>
        public static IExchanger CreateExporter(Mandator mandator, string codeKey, Guid qualificationId) {
            IExchanger exchangerItem = null;

            try {
                // This key always throws, and the exception then goes through the fatal logging
                // below.
                if (codeKey == "GDVEXCEPTION")
                    throw new Exception("This is for testing purposes only (removed for final version)!!!");

                log.InfoFormat("Getting exchanger {0} via Factory for qualification {1}", codeKey, qualificationId);
                // A key missing from AvailableExchangers is rejected before its logic is read.
                if (mandator.ExchangeManager.AvailableExchangers.ContainsKey(codeKey)) {
                    switch (mandator.ExchangeManager.AvailableExchangers[codeKey].Logic) {
                        case ExchangerType.ExchangeLogic.GDVCreditPointCancelation:
                            exchangerItem = new GdvCreditPointsCancelation(mandator, codeKey, qualificationId);
                            break;
                        case ExchangerType.ExchangeLogic.GDVUsersChanged:
                            exchangerItem = new GdvUsersChanged(mandator, codeKey, qualificationId);
                            break;
                        case ExchangerType.ExchangeLogic.GDVCreditPoints:
                            exchangerItem = new GdvCreditPointsNew(mandator, codeKey, qualificationId);
                            break;
                        case ExchangerType.ExchangeLogic.GDVUsersInitial:
                            // Initial and new user exports share one class; the last argument
                            // tells them apart.
                            exchangerItem = new GdvUsersNew(mandator, codeKey, qualificationId, true);
                            break;
                        case ExchangerType.ExchangeLogic.GDVUsersNew:
                            exchangerItem = new GdvUsersNew(mandator, codeKey, qualificationId, false);
                            break;
                        case ExchangerType.ExchangeLogic.GDVCreditPointsImport:
                            exchangerItem = new GdvCreditPointsImport(mandator, codeKey, qualificationId);
                            break;
                        default:
                            // A configured logic that has no class here throws instead of
                            // returning null.
                            throw new Exception(string.Format("Not yet implemented the CodeKey ({0})!!!", codeKey));
                    }
                } else
                    throw new Exception(string.Format("No Valid CodeKey selected / configured ({0})!!!", codeKey));



            } catch (Exception ex) {
                // Logs the code key and qualification, then rethrows with the original stack
                // trace. Constructor exceptions, such as an invalid qualification combination,
                // take this path too.
                log.Fatal(string.Format("Unhandled Exception for Exchanger {0} in Qualification {1}", codeKey, qualificationId.ToString()), ex);
                throw;
            }

            return exchangerItem;
        }

    }
}
