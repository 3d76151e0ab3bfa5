/*
 * Toolkit messenger payload that carries a single bool value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace QrXpress
{
    public class IsTransactionResolvingMessage : ValueChangedMessage<bool>
    {
        public IsTransactionResolvingMessage(bool value) : base(value)
        {
        }
    }
}
