-- Example rows for trying the scheduled statistics and the OSS log upload through the host example (README):
-- a user with logins last month and in the last days, top requests, yesterday's operation logs, a workflow finished
-- last month, the tables whose row counts are sent, and the user's organisation, role, group and passport.
INSERT INTO T_SEC_USER(FUSERID,FUSERACCOUNT,FNAME,FFORBIDSTATUS,FAPPGROUP,FKDPASSPORTID,FPRIMARYGROUP) VALUES (11,'u11','User 11','A','g1','pass-11',5);
INSERT INTO T_BAS_USERLOGINSTATISTICS(FID,FUSERID,FLOGINTIME,FLOGOFFTIME,FORGID,FIP) VALUES
  (1,11,date_trunc('month',current_date) - interval '1 month' + interval '2 day 9 hour',
        date_trunc('month',current_date) - interval '1 month' + interval '2 day 10 hour',1,'10.0.0.1'),
  (2,11,date_trunc('month',current_date) - interval '1 month' + interval '3 day 2 hour',
        date_trunc('month',current_date) - interval '1 month' + interval '3 day 2.5 hour',1,'10.0.0.1'),
  (3,11,current_date - 1 + interval '8 hour', current_date - 1 + interval '9 hour',1,'10.0.0.1'),
  (4,11,current_date - 1 + interval '13 hour', current_date - 1 + interval '14 hour',1,'10.0.0.1'),
  (5,11,current_date - 1 + interval '16 hour', NULL,1,'10.0.0.1');
INSERT INTO T_BAS_USERLOGINTOP VALUES (11, date_trunc('month',current_date) - interval '1 month' + interval '2 day 9 hour');
INSERT INTO T_META_OBJECTTYPE VALUES ('BD_A','GL');
INSERT INTO T_BAS_OPERATELOG(FID,FUSERID,FOBJECTTYPEID,FDATETIME) VALUES
  ('o1',11,'BD_A',current_date - 1 + interval '10 hour'), ('o2',11,'BD_A',current_date - 1 + interval '11 hour');
INSERT INTO T_WF_PROCINST VALUES ('p1','1',date_trunc('month',current_date) - interval '20 day');
INSERT INTO T_WF_ASSIGN VALUES ('s1','p1');
INSERT INTO T_WF_APPROVALASSIGN VALUES ('a1','s1','BD_A');
INSERT INTO T_WF_APPROVALITEM VALUES ('i1','a1',11,'1');
INSERT INTO T_BAS_OSSTABLEROWSLOG VALUES ('T_BAS_USERLOGINSTATISTICS');
INSERT INTO T_SEC_USERGROUP_L VALUES (5,2052,'Group 5');
INSERT INTO T_ORG_ORGANIZATIONS_L(FORGID,FLOCALEID,FNAME) VALUES (1,2052,'Org 1');
INSERT INTO T_SEC_USERORG VALUES (1,11,1);
INSERT INTO T_SEC_USERROLEMAP VALUES (1,3);
INSERT INTO T_SEC_ROLE_L VALUES (3,2052,'Role 3');
INSERT INTO T_SEC_USERPASSPORT VALUES (11,'pp-11');
