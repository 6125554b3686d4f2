-- Content database: lessons, course map, project properties, locks, milestones and Talk.
CREATE TABLE talmezoAutonumbers (
    nextNumber INTEGER PRIMARY KEY AUTOINCREMENT,
    ignored INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE talmezoLessons (
    lessonID TEXT NOT NULL PRIMARY KEY,
    lessonTitle TEXT NOT NULL DEFAULT '',
    lessonIdentifier TEXT NOT NULL DEFAULT '',
    parentID TEXT NOT NULL DEFAULT '',
    indentLevel INTEGER NOT NULL DEFAULT 0,
    sortPosition INTEGER NOT NULL DEFAULT -1,
    lessonType INTEGER NOT NULL DEFAULT 1,
    lessonProperties TEXT NOT NULL DEFAULT '',
    lessonData TEXT NOT NULL DEFAULT '',
    guideData TEXT NOT NULL DEFAULT ''
);

CREATE TABLE talmezoMilestones (
    milestoneID TEXT NOT NULL PRIMARY KEY,
    lessonID TEXT NOT NULL DEFAULT '',
    savedBy TEXT NOT NULL DEFAULT '',
    savedDate DATETIME NOT NULL,
    milestoneProperties TEXT NOT NULL DEFAULT '',
    lessonData TEXT NOT NULL DEFAULT '',
    guideData TEXT NOT NULL DEFAULT ''
);

CREATE TABLE talmezoProjectProperties (
    propertyData TEXT NOT NULL DEFAULT ''
);

CREATE TABLE talmezoUserLocks (
    lessonID TEXT NOT NULL DEFAULT '',
    username TEXT NOT NULL DEFAULT '',
    machineName TEXT NOT NULL DEFAULT '',
    machineIP TEXT NOT NULL DEFAULT '',
    sessionID TEXT NOT NULL DEFAULT '',
    lockDate DATETIME NOT NULL,
    lockType INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE talkConfiguration (
    configurationID TEXT NOT NULL PRIMARY KEY,
    configurationData TEXT NOT NULL DEFAULT '',
    lastModified DATETIME NOT NULL,
    revision TEXT NOT NULL DEFAULT ''
);

CREATE TABLE talkPosts (
    postID TEXT NOT NULL PRIMARY KEY,
    applicationID TEXT NOT NULL DEFAULT '',
    lessonID TEXT NOT NULL DEFAULT '',
    sbid TEXT NOT NULL DEFAULT '',
    postData TEXT NOT NULL DEFAULT '',
    status INTEGER NOT NULL DEFAULT 1,
    lastModified DATETIME NOT NULL,
    revision TEXT NOT NULL DEFAULT ''
);

CREATE TABLE talkComments (
    commentID TEXT NOT NULL PRIMARY KEY,
    postID TEXT NOT NULL DEFAULT '',
    commentData TEXT NOT NULL DEFAULT '',
    lastModified DATETIME NOT NULL,
    revision TEXT NOT NULL DEFAULT ''
);
