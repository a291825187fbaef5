/*
 * Maps each incoming pipe message to one reply string by running a small state machine inside a
 * single ProcessMessage call. The call parses the input and then dispatches on the current state
 * over and over. A handler that sets the epsilon flag chains into the next state without reading
 * new input, and the loop stops once a handler leaves the flag clear. A request goes from IDDLE to
 * MATERIAL or COMPOSITION by its subtype and runs a command through the injected runner. It then
 * branches on the result status to END, EXISTS or FAIL, each of which writes the reply into the
 * shared output. SetCommandRunner has to be called before any request reaches a command.
 */
using System;
using Newtonsoft.Json.Linq;

namespace PluginRevit
{
    /// <summary>
    /// A state machine turning one pipe request into one reply string. Each reply puts it back to
    /// IDDLE, so the next request starts afresh.
    /// </summary>
    public class CommunicationAutomaton
    {
        private enum EState
        {
            IDDLE,
            MATERIAL,
            COMPOSITION,
            COMMAND_RESULT,
            EXISTS,
            OBJECT,
            END,
            FAIL
        }

        /// <summary>
        /// Starts at IDDLE, because that is the enum's first member and a field's default value is
        /// zero.
        /// </summary>
        private EState mState;
        private PipeMessage mParsedMessage;
        /// <summary>
        /// A handler sets this to run the next state in the same call. It is cleared at the top of
        /// every loop pass, so a handler that does not set it ends the loop.
        /// </summary>
        private bool mEpsilonTransition;
        private IUserCommandRunner mCommandRunner;
        /// <summary>
        /// Carries the runner's result from MATERIAL or COMPOSITION into COMMAND_RESULT and then
        /// into the reply builders.
        /// </summary>
        private UserCommandResult mResult;

        /// <summary>
        /// Kept across calls; only the END, EXISTS and FAIL handlers overwrite it.
        /// </summary>
        private string mOutput = "";

        public void SetCommandRunner(IUserCommandRunner commandRunner)
        {
            mCommandRunner = commandRunner;
        }

        /// <summary>
        /// Always returns true. Failures show up either as an exception thrown by a handler or as a
        /// FAILED reply in outputMessage. Example: a COMPOSITION request with APPLY runs IDDLE,
        /// COMPOSITION, COMMAND_RESULT and then END when the status is SUCCESS, which is four
        /// passes in one call.
        /// </summary>
        public bool ProcessMessage(string inputMessage, out string outputMessage)
        {
            mParsedMessage = new PipeMessage(inputMessage);

            do
            {
                mEpsilonTransition = false;
                switch (mState)
                {
                    case EState.IDDLE:
                        onIddle();
                        break;
                    case EState.MATERIAL:
                        onMaterial();
                        break;
                    case EState.COMPOSITION:
                        onComposition();
                        break;
                    case EState.COMMAND_RESULT:
                        onCommandResult();
                        break;
                    case EState.EXISTS:
                        onExists();
                        break;
                    case EState.OBJECT:
                        onObject();
                        break;
                    case EState.END:
                        onEnd();
                        break;
                    case EState.FAIL:
                        onFail();
                        break;
                    default:
                        throw new InvalidOperationException("Invalid state");
                }
            } while (mEpsilonTransition);

            outputMessage = mOutput;
            return true;
        }

        private void onIddle()
        {
            // Only the subtype is read here; the command is checked in the next state.
            switch (mParsedMessage.subtype)
            {
                case PipeMessage.EType.COMPOSITION:
                    setEpsilonTransition();
                    mState = EState.COMPOSITION;
                    break;
                case PipeMessage.EType.MATERIAL:
                    setEpsilonTransition();
                    mState = EState.MATERIAL;
                    break;
                default:
                    throw new InvalidOperationException("onIddle Invalid subtype");
            }
        }

        private void onMaterial()
        { 
            switch (mParsedMessage.command) 
            {
                case PipeMessage.ECommand.INSERT:
                    // Only INSERT is handled for materials; every other command throws before a
                    // result is stored.
                    mResult = mCommandRunner.runMaterialInsertTransaction(mParsedMessage.data, mParsedMessage.options);
                    break;
                case PipeMessage.ECommand.APPLY:
                case PipeMessage.ECommand.REPLACE:
                case PipeMessage.ECommand.EXIST_ASK:
                case PipeMessage.ECommand.FAILED:
                default:
                    throw new InvalidOperationException("onMaterial Invalid command");
            }

            setEpsilonTransition();
            mState = EState.COMMAND_RESULT;
        }

        private void onComposition()
        {
            switch (mParsedMessage.command)
            {
                case PipeMessage.ECommand.INSERT:
                    mResult = mCommandRunner.runCompositionInsertTransaction(mParsedMessage.data, mParsedMessage.options);
                    break;
                case PipeMessage.ECommand.APPLY:
                    mResult = mCommandRunner.runCompositionApplyTransaction(mParsedMessage.data, mParsedMessage.options);
                    break;
                case PipeMessage.ECommand.REPLACE:
                case PipeMessage.ECommand.EXIST_ASK:
                case PipeMessage.ECommand.FAILED:
                default:
                    throw new InvalidOperationException("onComposition Invalid command");
            }

            setEpsilonTransition();
            mState = EState.COMMAND_RESULT;
        }

        private void onCommandResult()
        {
            // SYSTEM_FAIL and FAIL lead to the same FAIL reply path.
            switch (mResult.status)
            {
                case UserCommandResult.ECommandResult.SUCCESS:
                    setEpsilonTransition();
                    mState = EState.END;
                    break;
                case UserCommandResult.ECommandResult.EXISTS:
                    setEpsilonTransition();
                    mState = EState.EXISTS;
                    break;
                case UserCommandResult.ECommandResult.SYSTEM_FAIL:
                case UserCommandResult.ECommandResult.FAIL:
                    setEpsilonTransition();
                    mState = EState.FAIL;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Builds a fresh message instead of an answer object. Only the command, subtype and the
        /// name taken from data.nazev are set.
        /// </summary>
        private void onExists() 
        {
            PipeMessage message = new PipeMessage(null);
            message.command = PipeMessage.ECommand.EXIST_ASK;
            message.subtype = mParsedMessage.subtype;

            // Reads nazev from the incoming data and writes it under name in the question; the
            // runner's result messages are not included.
            message.data.name = mParsedMessage.data.nazev;

            setOutput(message.createPipeString("purejson"));
            mState = EState.IDDLE;
        }

        private void onObject()
        {
        }

        private void onEnd() 
        {
            // The reply is derived from the request, then its command is overwritten with OK and
            // the runner's messages are attached.
            PipeMessage message = mParsedMessage.createAnswerObject();
            message.command = PipeMessage.ECommand.OK;

            message.data.messages = mResult.messages;

            setOutput(message.createPipeString("purejson"));
            mState = EState.IDDLE;
        }

        private void onFail() 
        {
            PipeMessage message = mParsedMessage.createAnswerObject();
            // Same shape as the success reply, but with FAILED as the command.
            message.command = PipeMessage.ECommand.FAILED;

            message.data.messages = mResult.messages;

            setOutput(message.createPipeString("purejson"));
            mState = EState.IDDLE;
        }

        private void setEpsilonTransition()
        {
            mEpsilonTransition = true;
        }

        private void setOutput(string output)
        {
            mOutput = output;
        }
    }
}
