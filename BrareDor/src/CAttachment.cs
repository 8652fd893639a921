namespace PRINELOR {
    class CAttachment {
        public string AttachmentId { get; set; }

        public CItem RootItem { get; set; }
        
        // Default Constructor
        public CAttachment() {
            this.AttachmentId = null;
            this.RootItem = null;
        }

        /**
         * This function initializes an attachment.
         *
         * @param string attachmentId: a string of the attachment's ID.
         * @param CItem rootItem: a CItem object, that represents
         *      a parent item of this attachment.
         *
         */
        public CAttachment(string attachmentId, CItem rootItem) {
            this.AttachmentId = attachmentId;
            this.RootItem = rootItem;
        }

        /**
         * This function initializes an attachment.
         *
         * @param string attachmentId: a string of the attachment's ID.
         * @param string rootItemId: a string of a parent item's ID.
         * @param string rootItemChangeKey: a string of a parent item's
         *      ChangeKey.
         *
         */
        public CAttachment(string attachmentId, string rootItemId,
                string rootItemChangeKey) {
            this.AttachmentId = attachmentId;
            this.RootItem = new CItem(rootItemId, rootItemChangeKey);
        }
    }
}
