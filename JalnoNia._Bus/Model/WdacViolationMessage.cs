using JalnoNia._Bus.Model;
using System;

namespace JalnoNia._Bus.Model {
    /// <summary>
    /// Mensagem emitida quando o WDAC bloqueia aplicativo
    /// </summary>
    public class WdacViolationMessage : StatusMessage, IMessage {
        /// <summary>Data e hora da deteção</summary>
        public DateTime DetectedAt { get; set; }

        /// <summary>Ficheiro que foi bloqueado</summary>
        public string BlockedFile { get; set; }
    }
}
