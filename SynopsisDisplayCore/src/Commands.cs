/*
 * Defines command objects that carry one request each, such as composing mail, drilling into a
 * date range, launching an address or context menu, paging items, changing detail level or popping
 * a model. Cmd is the abstract base, and every subclass overrides getID to return its own
 * CommandID member, so a receiver can tell which subclass it holds without inspecting fields. Each
 * subclass stores its constructor arguments unchanged and exposes them through getters. The one
 * exception is CmdShowItemsFrom, whose array position can be set after construction.
 */
using System;
using Synopsis.Globals;

namespace Synopsis.DisplayCore
{
    #region Common Commands

    /// <summary>
    /// Base type for every command; it holds no state, and each subclass supplies its fields and a
    /// fixed identifier through getID.
    /// </summary>
    public abstract class Cmd
    {
        public abstract CommandID getID();
    }

    public class CmdCreateNewMail: Cmd
    {
        /// <summary>
        /// Stored exactly as passed, with no null or format check.
        /// </summary>
        string myMailAdr;

        public CmdCreateNewMail(string mailAdr)
        {
            this.myMailAdr = mailAdr;
        }

        public string MailAddress { get { return this.myMailAdr; } }

        public override CommandID getID()
        {
            return CommandID.CREATE_NEW_MAIL;
        }
    }

    public class CmdDrillByDate : Cmd
    {
        private DateTime myFrom;
        private DateTime myTo;
        private string myDisplay;
        private int myNumItems;
        /// <summary>
        /// Content type is a byte here but an int in the paging and detail-level commands, so
        /// moving a value between them needs a cast.
        /// </summary>
        private byte myContentType;

        /// <summary>
        /// Stores the range without checking that from precedes to or that numItems is
        /// non-negative, so a reversed or negative request reaches whoever handles it.
        /// </summary>
        public CmdDrillByDate(byte contentType, DateTime from, DateTime to, string display, int numItems)
        {
            this.myFrom = from;
            this.myTo = to;
            this.myDisplay = display;
            this.myNumItems = numItems;
            this.myContentType = contentType;
        }

        public override CommandID getID()
        {
            return CommandID.DRILL_DATE;
        }

        public DateTime FromDate { get { return myFrom; } }
        public DateTime ToDate { get { return myTo; } }
        public byte ContentType { get { return myContentType; } }
        public string DisplayString { get { return myDisplay; } }
        public int NumberItems { get { return myNumItems; } }


    }

    public class CmdLaunchContextEmailAdr: Cmd
    {
        #region Attributes
        private string myAdr;
        #endregion

        #region Constructors
        public CmdLaunchContextEmailAdr(string adr)
        {
            myAdr = adr;
        }
        #endregion

        #region Methods
        public string adr { get { return myAdr; } }
        public override CommandID getID()
        {
            return CommandID.LAUNCH_CONTEXT_EMAILADR;
        }
        #endregion
    }

    public class CmdLaunchContextMenu: Cmd
    {
        #region Attributes
        private GenericAddress myAdr;
        private GenericAddress myContainer;
        #endregion

        #region Constructors
        /// <summary>
        /// The item address and its container are kept separately; neither is checked for null.
        /// </summary>
        public CmdLaunchContextMenu(GenericAddress adr,GenericAddress container)
        {
            myAdr = adr;
            myContainer = container;
        }
        #endregion

        #region Methods
        public GenericAddress adr { get { return myAdr; } }
        public GenericAddress container { get { return myContainer;} }
        public override CommandID getID()
        {
            return CommandID.LAUNCH_CONTEXT_MENU;
        }
        #endregion
    }

    public class CmdLaunchAddress: Cmd
    {
        #region Attributes
        private GenericAddress myAdr;
        #endregion

        #region Constructors
        public CmdLaunchAddress(GenericAddress adr)
        {
            myAdr = adr;
        }
        #endregion

        #region Methods
        public GenericAddress adr { get { return myAdr; } }
        public override CommandID getID()
        {
            return CommandID.LAUNCH_ADDRESS;
        }
        #endregion
    }

    public class CmdShowDetailLevel: Cmd
    {
        /// <summary>
        /// Paired with detailLevel so the handler knows which content type's view to switch.
        /// </summary>
        private int myContentType;
        private DetailLevel detailLevel;

        public CmdShowDetailLevel(int contentType, DetailLevel newLevel)
        {
            this.myContentType = contentType;
            this.detailLevel = newLevel;
        }

        public int getContentType()
        {
            return this.myContentType;
        }

        public DetailLevel getDetailLevel()
        {
            return this.detailLevel;
        }

        public override CommandID getID()
        {
            return CommandID.SWITCH_DETAILLEVEL;
        }
    }

    public class CmdShowItemsFrom: Cmd
    {
        private int myContentType;

        /// <summary>
        /// Position supplied by the constructor, counted in displayed items.
        /// </summary>
        private int showFromItemDisplay;
        /// <summary>
        /// Not set by the constructor, so it reads 0 until a handler assigns showFromArrayPos.
        /// </summary>
        private int showFromItemArray;

        public CmdShowItemsFrom(int contentType, int from)
        {
            this.myContentType = contentType;
            this.showFromItemDisplay = from;
        }

        public int getContentType()
        {
            return this.myContentType;
        }

        public int getShowFrom()
        {
            return this.showFromItemDisplay;
        }

        public override CommandID getID()
        {
            return CommandID.SHOW_FROM_TO;
        }

        /// <summary>
        /// The only setter among these commands; a handler can record a converted array index here
        /// after the command is built.
        /// </summary>
        public int showFromArrayPos
        {
            get { return this.showFromItemArray; }
            set { this.showFromItemArray = value; }
        }
    }

    public class CmdShowMoreItems: Cmd
    {
        private int myContentType;

        /// <summary>
        /// Carries only the content type; how many more items to show is left to the handler.
        /// </summary>
        public CmdShowMoreItems(int contentType)
        {
            this.myContentType = contentType;
        }

        public int getContentType()
        {
            return this.myContentType;
        }

        public override CommandID getID()
        {
            return CommandID.SHOW_MORE;
        }
    }

    public class CmdPopStackModel: Cmd
    {
        private string popModelID;

        /// <summary>
        /// The identifier is stored as given, including null or empty.
        /// </summary>
        public CmdPopStackModel(string modelID)
        {
            this.popModelID = modelID;
        }

        public string getModelID()
        {
            return this.popModelID;
        }

        public override CommandID getID()
        {
            return CommandID.POP_MODEL;
        }
    }
    #endregion
}
