using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using Synopsis.Globals;

namespace Synopsis.IndexerCore {
    /// <summary>
    /// Finds e-mail addresses around given '@' positions in parsed text and records each distinct
    /// one as its own document, indexed with its own hits.
    /// </summary>
    public class TextAnalyzer {
        private const int maxDeltaLeft = 50; // max number of chars to the left of email adr to parse (can stop at ' ' or ilegal char)
        private const int maxDeltaRight = 30; // max number of chars to the right of email adr to parse (can stop at ' ')
        static byte[] emailAdrText = null; // buffer holding the lowercased email address
        static Regex emailRegex = null;    //detect email adr in text

        //parse content of indices (detect email adr)
        // 1. read text from the left into a string upto first invalid char or ' ' or max reached
        // 1.1 do the same to the right as well
        // 2. use regex on the strings to get email address (in parent string store position)
        // 3. write emailadr to db, abstracts & parse
        // positions = list of positions of @ character
        public static void parseEmailAdr(uint parentID, byte[] baseText, int baseTextLen, ArrayList positions, DateTime baseDate, ContentMgrWriter contentMgr, AbstractMgrWriter abstractMgr, Hasher hasher, TextParser parser) {
            // Keys are address hashes already handled in this call, so an address repeated in one
            // document is recorded and parsed only once.
            Hashtable history = new Hashtable();
            try {
                UTF8Encoding ut8enc = new UTF8Encoding(false, true);
                if (baseText == null || positions == null || positions.Count == 0){
                    return;
                }
                //loop for each @ found
                int deltaLeft, deltaRight, curPos;
                for (int i = 0; i < positions.Count; i++) {
                    deltaLeft = 0;
                    deltaRight = 0;
                    curPos = (int)positions[i] - 1;
                    // Walks left from the '@' over ASCII bytes, stopping at a space, at an earlier
                    // '@', at the start of the text or after 50 chars.
                    while ((deltaLeft < maxDeltaLeft) && (curPos >= 0) && (baseText[curPos] < 128) && (baseText[curPos] != ' ') && (baseText[curPos] != '@')) {
                        deltaLeft++;
                        curPos--;
                    }
                    curPos = (int)positions[i] + 1;
                    // Walks right over ASCII bytes up to a space, the text end or 30 chars; the
                    // right side needs more than 3 chars to hold a dot and a suffix.
                    while ((deltaRight < maxDeltaRight) && (curPos < baseTextLen) && (baseText[curPos] < 128) && (baseText[curPos] != ' ')) {
                        deltaRight++;
                        curPos++;
                    }
                    //at least a little bit around the email
                    if (deltaLeft > 0 && deltaRight > 3) {
                        // The window runs from deltaLeft bytes before the '@' to deltaRight bytes
                        // after it; e.g. 5 left and 10 right give 16 bytes.
                        string text = ut8enc.GetString(baseText, (int)positions[i] - deltaLeft, deltaLeft + deltaRight + 1);
                        if (emailRegex == null) {
                            emailRegex = new Regex("\\b[A-Z0-9._%-]+@[A-Z0-9._%-]+\\.[A-Z0-9._%-]{2,4}\\b", RegexOptions.IgnoreCase);
                        }
                        foreach (Match match in emailRegex.Matches(text)) {
                            if (emailAdrText == null) {
                                emailAdrText = new byte[256 + 64 + 2];//max email adr length + max. file name + '|' + '\0'
                            }
                            // Lowercased so that differently cased spellings of one address hash
                            // to the same document id.
                            int len = ut8enc.GetBytes(match.Value.ToLowerInvariant(), 0, match.Value.Length, emailAdrText, 0);
                            emailAdrText[len] = (byte)' ';//important - so we don't match a wrong 'word' due to parsing!
                            // The id is the hash of the lowercased address bytes, without the
                            // trailing space.
                            uint docID = hasher.getHashId32(emailAdrText, 0, len);
                            if (!history.ContainsKey(docID)) {
                                history.Add(docID, null);
                                //write email adr doc to contentmgr if none found with that id
                                //write an abstract containing email adr itself
                                if (!contentMgr.existsEntry(docID)) {
                                    contentMgr.insertEmailAdr(docID, baseDate);
                                    abstractMgr.writeAbstractFromString(docID, match.Value);
                                } else {
                                    contentMgr.updateDate(docID, baseDate);
                                }
                                ArrayList atPositions;
                                // len + 1 takes in the trailing space, which the parser treats as
                                // its closing byte.
                                parser.parse(emailAdrText, 0, len + 1, docID, true, Consts.hitPrioEmailAdrInText, true, false, false, out atPositions);
                            }
                        }
                    }
                }
            } catch (Exception e) {
                Logging.errMsg("could not parse email adr", e);
            }
        }
    }
}
