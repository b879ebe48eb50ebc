/*
 * Exception whose parameterless constructor supplies one fixed message about a run that could not
 * be started.
 */
using System;

namespace PrilaVia
{
    public class DuplicateException : Exception
    {
        public DuplicateException()
            : base("Error starting RUN for Exchanger due of intermediate execution of logic!")
        {
            // empty
        }
    }
}
