// Wire format between xCall and its telephone server (the stand-in in stubs/xCallServer speaks it).
// The client ends every message with CRLF (IPLink.Send), the server ends each with a NUL byte.
// Attribute values are plain XML attribute values (escaped by the XML writer) unless noted.
//
// Server -> client, children of one <X-call> element:
//   <line id="1a" main="true" name="Anna Muster" address="201" user="anna" defaultUser="anna"
//         absence="" twin="" agent="false" agentState="LoggedOut" agentID="" pbx="Others"
//         phoneIP="" accessCode="0" state="Connected">
//     <call slot="main" id="7" state="CONNECTED" inbound="false" enquiry="false" ug="false"
//           completed="false" features="0" features2="0" number="0791234567" name="Hans Meier"
//           charge="" redir="" start="13.12.2026 14:03:05" />
//   </line>
//   A line element is the line's whole state: every attribute above is sent each time.
//   id: the line id in hex. main: "true" only on the line that belongs to the receiving client.
//   state: a Line.TermStateEnum name; agentState: a Line.AgentStateEnum name; pbx: a Line.PBXEnum
//   name; accessCode: the outside-line code (Line.PBXAccessCode).
//   call: one per slot that is not idle; slot is main, enq, conf or queue0 ... queue4, and a slot
//   that is not listed is idle. id: the server's id of the call (decimal). state: a CallStateEnum
//   name. features, features2: hex bit masks. start: d.M.yyyy H:m:s, when the call began.
//   <settings features="0" contactPath="" webserver="" accessToAbsences="true" />
//   <missedcalls><call NAME="" MAINNUMBER="" DURATION="0" START="d.M.yyyy H:m:s" ISINBOUND="true"
//                      WASCONNECTED="false" WASUGANSWERED="false" /></missedcalls>
//   <chat sender="anna" text="..." shout="true" echo="true" />   (sender, text URI-escaped)
//   <TwixResult RequestID="..." Count="2"><Contact Name="" Firstname="" Street="" StrNbr=""
//               Zip="" City="" Number="" /></TwixResult>      (Count in hex)
//   Plain control words instead of XML: unknown client, too many clients, trial expired, tilt,
//   ShutDown!, X-call!
//
// Client -> server, one line each:
//   Init <login> <windows user>          X-Call?
//   <X-call><cmd name="MakeCall" line="1a" call="7" number="0791234567" kst="" /></X-call>
//     name and line (the sending line's id in hex) always; the others where the command has them:
//     MakeCall (number, kst)       Dial (call, number)        Answer (call)     Drop (call)
//     Hold (call)                  UnHold (call)              SwapHold          Park (call)
//     PickUp (number: the address of the ringing line)       SetupTransfer (number, kst)
//     CompleteTransfer (conference="true" or "false")        SetupConference (number)
//     CompleteCall (call, mode: 2 asks for a callback when the busy party is free)
//     AddCommand (number: digits or a macro sent as they are) DoFollow
//     SetAgentState (state: an AgentStateEnum name, agentID)
//   <X-call><absence user="anna" start="..." end="..." subj="..." /></X-call>  (or defaultUser=,
//     line=; present="true" clears; subj URL-path-encoded; Outlook sends id= and no user)
//   <X-call><chat receiver="anna" text="..." /></X-call>  (no receiver: a shout to everyone)
//   <X-call><TwixRequest Number="" Name="" Firstname="" Street="" StrNbr="" City="" Zip=""
//           RequestID="" /></X-call>  (fields URL-encoded in Latin-1)

namespace xCall
{
}
