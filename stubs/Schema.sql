-- The client's local database (SQLite): one schema for the tables and columns that the parts' SQL names.
-- PRAGMA user_version is the database version. Times are stored as 'yyyy-MM-dd HH:mm:ss', local dates as yyyyMMdd.
pragma user_version = 1;
create table if not exists Sequence (Name text primary key, CurrentValue integer not null);
insert or ignore into Sequence (Name, CurrentValue) values ('Timestamp', 0);
create table if not exists Timeline (TimelineId integer primary key autoincrement, TypeName text not null, GenericTypeName text,
  SourceTypeName text not null, DisplayName text, SourceAddress text, TextData text, UpdateInterval integer);
insert into Timeline (TypeName, SourceTypeName) select 'CyveTor/Tags', 'CyveTor/Local'
  where not exists (select 1 from Timeline where TypeName = 'CyveTor/Tags' and SourceTypeName = 'CyveTor/Local');
create table if not exists Folder (FolderId integer primary key autoincrement, TimelineId integer not null, SourceId text,
  Key text, DisplayName text, UpdatedTimestamp integer);
create table if not exists [Group] (GroupId integer primary key autoincrement, TimelineId integer not null, FolderId integer,
  SourceId text, Key text, DisplayName text, Color integer, UpdatedTimestamp integer);
create table if not exists GroupList (GroupListId integer primary key autoincrement, TimelineId integer not null, UpdatedTimestamp integer);
create table if not exists GroupListItem (GroupListId integer not null, GroupId integer not null, DisplayOrder integer not null);
create table if not exists Activity (ActivityId integer primary key autoincrement, TimelineId integer not null, GroupId integer,
  GroupListId integer, SourceId text, DisplayName text, AdditionalData text, TextData text, StartTime text, EndTime text,
  StartLocalDate integer, EndLocalDate integer, IsActive integer not null default 1, UpdatedTimestamp integer);
create table if not exists DeletedEntity (TimelineId integer not null, EntityType integer not null, EntityId integer not null,
  DeletedTimestamp integer);
create table if not exists Document (DocumentId integer primary key autoincrement, DocumentType text not null, Data text);
create table if not exists Server (ServerId integer primary key autoincrement, Url text not null,
  SyncTagsFromServer integer not null default 1, ApproveServerTagsType integer not null default 0);
create table if not exists TagSourceInstance (Id integer primary key autoincrement, TagSourceId text not null, Name text,
  IsApproved integer not null default 0, SettingsType text, Settings text, LastSuccessUpdateTime text, LastUpdateTime text,
  LastUpdateError text, CacheTimestamp text, CacheItems text);
