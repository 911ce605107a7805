/*
 * Exception that UpdateItem throws for unparsable paths, missing namespaces and unknown scopes.
 */
using System;

namespace ZalviRen.UpdateService.SharedModels {
    public class UpdateFileException : Exception {
        public UpdateFileException() {}
        public UpdateFileException(string message) : base(message) {}
        public UpdateFileException(string message, Exception innerException) : base(message, innerException) {}
    }
}
