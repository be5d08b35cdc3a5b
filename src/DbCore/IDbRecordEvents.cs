/*
 * Callbacks a record raises during saving: around the whole save, around each insert, update or
 * delete, after the save completes, and when the field at an index changes.
 */
using System;

namespace Cydemex.TalroZa.Server.DbCore
{
    public interface IDbRecordEvents
    {
        void OnSave(DbRecord Sender);
        void OnSaveCompleted(DbRecord Sender);
        void OnBeforeSave(DbRecord Sender);
        void OnAfterSave(DbRecord Sender);
        void OnBeforeInsert(DbRecord Sender);
        void OnAfterInsert(DbRecord Sender);
        void OnBeforeUpdate(DbRecord Sender);
        void OnAfterUpdate(DbRecord Sender);
        void OnBeforeDelete(DbRecord Sender);
        void OnAfterDelete(DbRecord Sender);
        void OnFieldChanged(DbRecord Sender, int Index);
    }
}
