using System.Collections.Generic;

namespace BaseLibrary
{
    /// <summary>
    /// Comments (errors, warnings) gathered while a buffer or packet is decoded, for display beside it
    /// </summary>
    public class MetaComment
    {
        public List<MetaCommentEntry> commentList = new List<MetaCommentEntry>();

        /// <summary>
        /// Passed by ref so a null holder gets its list created. Entries added here are errors, not
        /// warnings.
        /// </summary>
        public static void AddError(ref MetaComment metaComment, string text)
        {
            if (metaComment == null)
            {
                metaComment = new MetaComment();
            }
            metaComment.commentList.Add(new MetaCommentEntry(text, false));
        }

        /// <summary>
        /// Moves the entries of from onto to (creating to if needed); from may be null
        /// </summary>
        public static void Transfer(ref MetaComment to, MetaComment from)
        {
            // When there is nothing to move, to stays as it is, even null.
            if (from == null || from.commentList.Count == 0)
            {
                return;
            }
            if (to == null)
            {
                to = new MetaComment();
            }
            to.commentList.AddRange(from.commentList);
            // After the move the entries live only in to.
            from.commentList.Clear();
        }
    }

    public class MetaCommentEntry
    {
        public string text;
        public bool justWarning;

        public MetaCommentEntry(string text, bool justWarning)
        {
            this.text = text;
            this.justWarning = justWarning;
        }

        public override string ToString()
        {
            return text;
        }
    }
}
