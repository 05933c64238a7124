-- The client's local database (SQLite): one schema for the tables and columns that the parts' SQL names.
-- PRAGMA user_version is the database version. Times are stored as 'yyyy-MM-dd HH:mm:ss', local dates as whole days
-- since 0001-01-01 (2026-12-10 is 739959).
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
-- What the client's repositories do on each change: an added or changed row is marked with the next Timestamp of the
-- sequence (unless the change sets UpdatedTimestamp itself), a deleted one is recorded in DeletedEntity.
create trigger if not exists ActivityAdded after insert on Activity when new.UpdatedTimestamp is null begin
  update Sequence set CurrentValue = CurrentValue + 1 where Name = 'Timestamp';
  update Activity set UpdatedTimestamp = (select CurrentValue from Sequence where Name = 'Timestamp') where ActivityId = new.ActivityId;
end;
create trigger if not exists ActivityChanged after update on Activity when new.UpdatedTimestamp is old.UpdatedTimestamp begin
  update Sequence set CurrentValue = CurrentValue + 1 where Name = 'Timestamp';
  update Activity set UpdatedTimestamp = (select CurrentValue from Sequence where Name = 'Timestamp') where ActivityId = new.ActivityId;
end;
create trigger if not exists ActivityDeleted after delete on Activity begin
  update Sequence set CurrentValue = CurrentValue + 1 where Name = 'Timestamp';
  insert into DeletedEntity select old.TimelineId, 0, old.ActivityId, CurrentValue from Sequence where Name = 'Timestamp';
end;
create trigger if not exists GroupAdded after insert on [Group] when new.UpdatedTimestamp is null begin
  update Sequence set CurrentValue = CurrentValue + 1 where Name = 'Timestamp';
  update [Group] set UpdatedTimestamp = (select CurrentValue from Sequence where Name = 'Timestamp') where GroupId = new.GroupId;
end;
create trigger if not exists GroupChanged after update on [Group] when new.UpdatedTimestamp is old.UpdatedTimestamp begin
  update Sequence set CurrentValue = CurrentValue + 1 where Name = 'Timestamp';
  update [Group] set UpdatedTimestamp = (select CurrentValue from Sequence where Name = 'Timestamp') where GroupId = new.GroupId;
end;
create trigger if not exists GroupDeleted after delete on [Group] begin
  update Sequence set CurrentValue = CurrentValue + 1 where Name = 'Timestamp';
  insert into DeletedEntity select old.TimelineId, 1, old.GroupId, CurrentValue from Sequence where Name = 'Timestamp';
end;
create trigger if not exists GroupListAdded after insert on GroupList when new.UpdatedTimestamp is null begin
  update Sequence set CurrentValue = CurrentValue + 1 where Name = 'Timestamp';
  update GroupList set UpdatedTimestamp = (select CurrentValue from Sequence where Name = 'Timestamp') where GroupListId = new.GroupListId;
end;
create trigger if not exists GroupListChanged after update on GroupList when new.UpdatedTimestamp is old.UpdatedTimestamp begin
  update Sequence set CurrentValue = CurrentValue + 1 where Name = 'Timestamp';
  update GroupList set UpdatedTimestamp = (select CurrentValue from Sequence where Name = 'Timestamp') where GroupListId = new.GroupListId;
end;
create trigger if not exists GroupListDeleted after delete on GroupList begin
  update Sequence set CurrentValue = CurrentValue + 1 where Name = 'Timestamp';
  insert into DeletedEntity select old.TimelineId, 2, old.GroupListId, CurrentValue from Sequence where Name = 'Timestamp';
end;
create trigger if not exists FolderAdded after insert on Folder when new.UpdatedTimestamp is null begin
  update Sequence set CurrentValue = CurrentValue + 1 where Name = 'Timestamp';
  update Folder set UpdatedTimestamp = (select CurrentValue from Sequence where Name = 'Timestamp') where FolderId = new.FolderId;
end;
create trigger if not exists FolderChanged after update on Folder when new.UpdatedTimestamp is old.UpdatedTimestamp begin
  update Sequence set CurrentValue = CurrentValue + 1 where Name = 'Timestamp';
  update Folder set UpdatedTimestamp = (select CurrentValue from Sequence where Name = 'Timestamp') where FolderId = new.FolderId;
end;
create trigger if not exists FolderDeleted after delete on Folder begin
  update Sequence set CurrentValue = CurrentValue + 1 where Name = 'Timestamp';
  insert into DeletedEntity select old.TimelineId, 3, old.FolderId, CurrentValue from Sequence where Name = 'Timestamp';
end;
create table if not exists Document (DocumentId integer primary key autoincrement, DocumentType text not null, Data text);
create table if not exists Server (ServerId integer primary key autoincrement, Url text not null,
  SyncTagsFromServer integer not null default 1, ApproveServerTagsType integer not null default 0);
create table if not exists TagSourceInstance (Id integer primary key autoincrement, TagSourceId text not null, Name text,
  IsApproved integer not null default 0, SettingsType text, Settings text, LastSuccessUpdateTime text, LastUpdateTime text,
  LastUpdateError text, CacheTimestamp text, CacheItems text);
