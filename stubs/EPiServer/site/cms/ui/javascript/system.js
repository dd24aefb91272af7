// Stand-in of the CMS system script: the mail sources call nothing from it.
