// Stand-in of the CMS script manager: the mail sources call nothing from it.
