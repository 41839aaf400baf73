using System;
using Synopsis.Globals;

namespace Synopsis.SearchCore
{
    /// <summary>
    /// SearchFilter class, contains all information relevant for filtering
    /// </summary>
    public class SearchFilter
    {
        #region Fields

        //general filter things, do not touch or change!
        private int intFilterDateFrom;                          //the date from in yymmdd integer format
        /// <summary>
        /// Both ends are compared as integers, so the encoding must keep date order.
        /// </summary>
        private int intFilterDateTo;                            //the date to in yymmdd integer format

        //filter for round off things
        private bool applyFilterFileType;                       //set by front user
        /// <summary>
        /// Indexed by file type or doc extension; 128 slots, so larger values throw.
        /// </summary>
        private byte[] validFileType;                           //valid indicator array for different file types

        private bool applyFilterContentType;                    //set by front user
        /// <summary>
        /// 16 slots, one per 4-bit content type.
        /// </summary>
        private byte[] validContentType;                        //valid indicator array for different content types

        //filter for path things, uses hash address space with most significant bit set to one
        private bool applyFilterDate;                           //set by front user
        private bool applyFilterExtension;                      //set by front user
        private string filterExt;                               //the actual filter extension, can contain multiple types at once, e.g. pdf, avi, txt;
        private byte[] restrictId;                              //the restric id of the hash address

        private Synopsis.Globals.FileType lastSetType;
        #endregion

        #region Methods

        /// <summary>
        /// Default constructor, initializes all standard filters to deactivated.
        /// </summary>
        public SearchFilter()
        {
            applyFilterFileType = false;
            applyFilterContentType = false;
            applyFilterExtension = false;
            applyFilterDate = false;
        }

        #region FilterDate

        /// <summary>
        /// Date filter: Filters all results that are not within the given range/between the given values
        /// </summary>
        /// <param name="from">Can not be after to. Otherwise nothing found or range negated.</param>
        /// <param name="to">Can not be before from. Otherwise nothing found or range negated.</param>
        public void activateFilterDate( DateTime from, DateTime to )
        {
            // The lower bound is included and the upper bound is excluded.
            applyFilterDate = true;
            intFilterDateFrom = MathUtils.dateToInt( from );
            intFilterDateTo = MathUtils.dateToInt( to );
        }

        /// <summary>
        /// Determines if the date lies between the from to dates
        /// </summary>
        /// <param name="d0">first byte for the date</param>
        /// <param name="d1">second byte for the date</param>
        /// <param name="d2">third byte for the date</param>
        public bool isValidDate( byte d0, byte d1, byte d2 )
        {
            if( applyFilterDate )
            {
                // The three bytes are joined big-endian to match the integer form of the bounds.
                int date = ( d0 << 16 ) + ( d1 << 8 ) + d2;
                return date >= intFilterDateFrom && date < intFilterDateTo;
            }
            else
                return true;
        }

        #endregion

        #region FILTER: FILE TYPE

        /// <summary>
        /// activate filter for filetypes like text, images, mp3, packages etc.
        /// </summary>
        public void activateFilterFileType()
        {
            applyFilterFileType = true;
            // A new array clears all earlier selections; setValidFileType throws if this was not
            // called first.
            validFileType = new byte[128];
        }

        /// <summary>
        /// activates filter for given file typed, e.g. adds a pdf, txt and a doc
        /// </summary>
        /// <param name="type"></param>
        public void setValidFileType(FileType type)
        {
            validFileType[(int)type] = 1;
            lastSetType = type;
        }

        public bool isValidExtension(int docExtension)
        {
            // Indexed by doc extension, while setValidFileType indexes by FileType, so the two
            // must share values.
            return !applyFilterFileType || validFileType[docExtension] > 0;
        }

        #endregion

        #region FILTER: CONTENT TYPE

        /// <summary>
        /// activate filter for content types
        /// </summary>
        public void activateFilterContentType()
        {
            applyFilterContentType = true;
            validContentType = new byte[16];
        }

        /// <summary>
        /// activates filter for given content type
        /// </summary>
        /// <param name="type"></param>
        public void setValidContentType(byte type)
        {
            // Throws if activateFilterContentType was not called first.
            validContentType[type] = 1;
        }

        public bool isValidContentType(byte type)
        {
            return !applyFilterContentType || validContentType[type] > 0;
        }

        #endregion

        #region FILTER: EXTENSION TYPE

        public void activateFilterExtension()
        {
            applyFilterExtension = true;
        }

        public bool isFilterExtension
        {
            get
            {
                return applyFilterExtension;
            }
        }

        public void setFilterExtension(string ext)
        {
            // Lower-cased before hashing, so the extension match ignores case.
            filterExt = ext.ToLower();
            restrictId = new byte[5];
            HashUtils hs = new HashUtils();
            hs.getHashId40(filterExt, restrictId);
            // Setting the top bit keeps restrict ids apart from word hash ids, which have this bit
            // clear.
            restrictId[0] |= 0x80;       //this is the most significant bit, must be true (so it is identified as a restrict id)
        }

        public byte[] getRestrictId()
        {
            return restrictId;
        }

        #endregion

        #region Thinclient UI

        /// <summary>
        /// Returns what the filter is applied to, e.g. for pdf it returns 'PDF Document', 'Outlook E-mail'....
        /// </summary>
        public string getFilterDescription()
        {
            // When several filters are on, the first in this order supplies the description.
            if (applyFilterExtension)
                return Synopsis.Globals.ContentUtils.convertExtensionToFullText(filterExt);
            else if (applyFilterFileType)
                return Synopsis.Globals.ContentUtils.convertFileTypeToFullText(lastSetType);
            else if (applyFilterContentType)
                return Synopsis.Globals.ContentUtils.convertContentTypeToFullText(validContentType);
            return string.Empty;
        }

        #endregion

        #endregion

    }           //SearchFilter
}
