// Stand-in for the rest of the phone platform the app calls: System.Windows.MessageBox (answered by the host from a
// queue), the phone's two-argument System.Security.Cryptography.ProtectedData (AES-GCM with a key made from the device's
// unique id and the entropy), System.Windows.Shapes (Rectangle), and namespaces the code imports without using a type.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;

namespace System.Windows
{
    /// <summary>
    /// MessageBox.Show never blocks: it takes the next answer queued by Answer, or OK when none is
    /// queued, raises Shown with the text, caption, button and that answer, and returns it.
    /// ProtectedData lays out each blob as a 12-byte random nonce, a 16-byte AES-GCM tag, then
    /// ciphertext as long as the input; the key is an HMAC-SHA256 keyed by DeviceProfile.UniqueId
    /// over a fixed label followed by the entropy, so Unprotect with another id or entropy fails
    /// the tag check and throws.
    /// </summary>
    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7
    }

    public class MessageBoxShownEventArgs : EventArgs
    {
        public MessageBoxShownEventArgs(string text, string caption, MessageBoxButton button, MessageBoxResult result)
        {
            Text = text;
            Caption = caption;
            Button = button;
            Result = result;
        }

        public string Text { get; private set; }
        public string Caption { get; private set; }
        public MessageBoxButton Button { get; private set; }
        public MessageBoxResult Result { get; private set; }
    }

    /// <summary>A modal message: the host answers through Answers (OK when empty); each box is raised as Shown.</summary>
    public sealed class MessageBox
    {
        private static readonly Queue<MessageBoxResult> s_answers = new Queue<MessageBoxResult>();

        private MessageBox()
        {
        }

        public static event EventHandler<MessageBoxShownEventArgs> Shown;

        /// <summary>The user's answer to the next box (host-facing).</summary>
        public static void Answer(MessageBoxResult result)
        {
            lock (s_answers)
            {
                s_answers.Enqueue(result);
            }
        }

        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, string.Empty, MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            MessageBoxResult result = MessageBoxResult.OK;
            lock (s_answers)
            {
                if (s_answers.Count > 0) result = s_answers.Dequeue();
            }
            MessageBoxShownEventArgs shown = new MessageBoxShownEventArgs(messageBoxText, caption, button, result);
            EventHandler<MessageBoxShownEventArgs> h = Shown;
            if (h != null) h(null, shown);
            return result;
        }
    }
}

namespace System.Security.Cryptography
{
    /// <summary>The phone's data protection: only this device (and the same entropy) can unprotect.</summary>
    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy)
        {
            if (userData == null) throw new ArgumentNullException("userData");
            byte[] blob = new byte[NonceSize + TagSize + userData.Length];
            RandomNumberGenerator.Fill(new Span<byte>(blob, 0, NonceSize));
            using (AesGcm aes = new AesGcm(Key(optionalEntropy), TagSize))
            {
                aes.Encrypt(new ReadOnlySpan<byte>(blob, 0, NonceSize), userData,
                    new Span<byte>(blob, NonceSize + TagSize, userData.Length), new Span<byte>(blob, NonceSize, TagSize));
            }
            return blob;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy)
        {
            if (encryptedData == null) throw new ArgumentNullException("encryptedData");
            if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not protected data.");
            byte[] plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using (AesGcm aes = new AesGcm(Key(optionalEntropy), TagSize))
            {
                aes.Decrypt(new ReadOnlySpan<byte>(encryptedData, 0, NonceSize), new ReadOnlySpan<byte>(encryptedData, NonceSize + TagSize, plain.Length),
                    new ReadOnlySpan<byte>(encryptedData, NonceSize, TagSize), plain);
            }
            return plain;
        }

        private static byte[] Key(byte[] entropy)
        {
            using (HMACSHA256 h = new HMACSHA256(Microsoft.Phone.Info.DeviceProfile.UniqueId))
            {
                byte[] label = Encoding.UTF8.GetBytes("ProtectedData:");
                byte[] data = new byte[label.Length + (entropy == null ? 0 : entropy.Length)];
                label.CopyTo(data, 0);
                if (entropy != null) entropy.CopyTo(data, label.Length);
                return h.ComputeHash(data);
            }
        }
    }
}

namespace System.Windows.Shapes
{
    public class Shape : FrameworkElement
    {
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; } = 1;
    }

    public sealed class Rectangle : Shape
    {
    }
}

namespace Microsoft.Phone.Marketplace
{
    internal static class NamespaceMarker { }
}

namespace Microsoft.Phone.Notification
{
    internal static class NamespaceMarker { }
}

namespace Microsoft.Devices
{
    internal static class NamespaceMarker { }
}
