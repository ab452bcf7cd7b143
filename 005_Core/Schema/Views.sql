-- The views of the census web app (/connect), in the system database: a view's name and its "Icon or Display Pic"
-- (DisplayPic: an image file, an address, or [Field] for the picture a record holds in that field), and the view
-- sessions that a logon token opened (ViewSessionMgr): the views of projects (by name) open with the token.
CREATE TABLE [tblViews] (
    [nID] INT NOT NULL PRIMARY KEY,
    [tName] NVARCHAR(255) NOT NULL,
    [tDisplayPic] NVARCHAR(255) NULL
);
CREATE TABLE [tblViewSessions] (
    [nID] INT NOT NULL PRIMARY KEY,
    [tToken] NVARCHAR(255) NOT NULL,
    [tProject] NVARCHAR(255) NOT NULL,
    [nViewID] INT NOT NULL
);
-- The logon tokens of the users that an outside service (Azure AD, Google: nAuthenticationID 99) signed in (ExternalLogon)
CREATE TABLE [tblLogonTokens] (
    [tToken] NVARCHAR(255) NOT NULL PRIMARY KEY,
    [tUserName] NVARCHAR(255) NOT NULL,
    [nAuthenticationID] INT NULL
);
