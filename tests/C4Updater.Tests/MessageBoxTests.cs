using System.IO.Pipes;
using AppKit;
using Xunit;

namespace C4Updater.Tests
{
    /// <summary>FlexibleMessageBox's answers, given on the input of the AppKit host stand-in.</summary>
    public class MessageBoxTests
    {
        static readonly StreamWriter input;

        // The host reads its input lines from here: a pipe that stays open, as its end would quit.
        static MessageBoxTests()
        {
            var pipe = new AnonymousPipeServerStream(PipeDirection.Out);
            Console.SetIn(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, pipe.ClientSafePipeHandle)));
            input = new StreamWriter(pipe) { AutoFlush = true };
        }

        [Fact]
        public void TheChosenButtonIsTheAnswer()
        {
            NSApplication.Init();
            input.WriteLine("Ignore");
            Assert.Equal(DialogResult.Ignore, FlexibleMessageBox.Show("text", "caption", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Warning));
        }

        [Fact]
        public void ABoxTakenAwayAnswersCancel()
        {
            NSApplication.Init();
            SynchronizationContext.Current.Post(_ => FlexibleMessageBox.Show(null), null);
            Assert.Equal(DialogResult.Cancel, FlexibleMessageBox.Show("text", "caption", MessageBoxButtons.YesNo, MessageBoxIcon.Question));
        }
    }
}
