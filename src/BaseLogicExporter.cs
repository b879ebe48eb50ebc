/*
 * Abstract base for export logic: a subclass defines the table's columns and adds one row per
 * source record, using the exchanger and qualification id given at construction.
 */
using System;
using System.Data;
using Veldabex.BizObjects;

namespace PrilaVia {
    abstract class BaseLogicExporter {
        internal Guid _qualificatonId;
        protected ExchangerBase _baseObject;

        internal abstract Boolean AddRowToTable(DataRow row, Mandator mandator, DataTable table);
        internal abstract DataTable CreateDataStructure();
        public BaseLogicExporter(ExchangerBase baseObject, Guid qualificatonId) {
            _baseObject = baseObject;
            _qualificatonId = qualificatonId;
        }
        /// <summary>
        /// The default reports success without doing anything; a subclass overrides it to mark a
        /// row as exported.
        /// </summary>
        internal virtual Boolean markRowAsExported(System.Data.DataRow row) {
            return true;
        }
    }
}
