using System;

namespace GST.Library.Exceptions
{
    /// <summary>
    /// The rules a request may break, each with the message shown to the client.
    /// </summary>
    public enum MessageId
    {
        Other,
        ASCO_Bonus_NotExist,
        BonusNotApplicateInYourAge,
        BonusNotApplicateInYourGender,
        BonusNotHaveTheMinimumAmountPaymentToActivate,
        ClientInDefault,
        ClientInDefaultLimitReached,
        InvalidAmount,
        AccountNotEnabled
    }

    /// <summary>
    /// A request that breaks a business rule; its Message is the Spanish text of MessageId, followed
    /// by the detail when there is one.
    /// </summary>
    public class BussinessException : Exception
    {
        public MessageId MessageId { get; private set; }

        public BussinessException(MessageId messageId) : this(messageId, null)
        {
        }

        public BussinessException(MessageId messageId, string detail)
            : base(Text(messageId) + (string.IsNullOrEmpty(detail) ? string.Empty : ": " + detail))
        {
            MessageId = messageId;
        }

        private static string Text(MessageId messageId)
        {
            switch (messageId)
            {
                case MessageId.ASCO_Bonus_NotExist: return "El bono no existe o no está vigente";
                case MessageId.BonusNotApplicateInYourAge: return "El bono no aplica a su edad";
                case MessageId.BonusNotApplicateInYourGender: return "El bono no aplica a su género";
                case MessageId.BonusNotHaveTheMinimumAmountPaymentToActivate: return "El depósito no alcanza el monto mínimo para activar el bono";
                case MessageId.ClientInDefault: return "Tiene cargos impagos";
                case MessageId.ClientInDefaultLimitReached: return "Sus cargos impagos superan el límite permitido";
                case MessageId.InvalidAmount: return "Monto inválido";
                case MessageId.AccountNotEnabled: return "No tiene permitido realizar Depósitos Electrónicos";
                default: return "Error en la operación";
            }
        }
    }
}
