/*
 * Kinds of crew chat lines and how talkative the crew is.
 */
namespace Enterprise.Crew
{
    public enum ChatKind { Report, Ack, Concern, Computer, Captain, Banter, Question }

    public enum Chattiness { Quiet, Normal, Chatty }
}
