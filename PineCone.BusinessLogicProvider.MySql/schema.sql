-- Workflow definitions read and written by MySqlProvider: one row per host and workflow type, with the
-- steps and policies as JSON text.
CREATE TABLE IF NOT EXISTS Orchestration (
    HostName VARCHAR(255) NOT NULL,
    WorkflowTypeName VARCHAR(255) NOT NULL,
    Steps LONGTEXT NOT NULL,
    TaskSuccessPolicy TEXT NOT NULL,
    TaskFailurePolicy TEXT NOT NULL,
    PRIMARY KEY (HostName, WorkflowTypeName)
);

DROP PROCEDURE IF EXISTS Orchestration_Add;
DROP PROCEDURE IF EXISTS Orchestration_Get;
DROP PROCEDURE IF EXISTS Orchestration_Modify;
DROP PROCEDURE IF EXISTS Orchestration_Delete;

DELIMITER //

CREATE PROCEDURE Orchestration_Add(IN in_HostName VARCHAR(255), IN in_WorkflowTypeName VARCHAR(255),
    IN in_Steps LONGTEXT, IN in_TaskSuccessPolicy TEXT, IN in_TaskFailurePolicy TEXT)
BEGIN
    INSERT INTO Orchestration (HostName, WorkflowTypeName, Steps, TaskSuccessPolicy, TaskFailurePolicy)
    VALUES (in_HostName, in_WorkflowTypeName, in_Steps, in_TaskSuccessPolicy, in_TaskFailurePolicy);
END //

CREATE PROCEDURE Orchestration_Get(IN in_HostName VARCHAR(255), IN in_WorkflowTypeName VARCHAR(255))
BEGIN
    SELECT HostName, WorkflowTypeName, Steps, TaskSuccessPolicy, TaskFailurePolicy
    FROM Orchestration
    WHERE HostName = in_HostName AND WorkflowTypeName = in_WorkflowTypeName;
END //

CREATE PROCEDURE Orchestration_Modify(IN in_HostName VARCHAR(255), IN in_WorkflowTypeName VARCHAR(255),
    IN in_Steps LONGTEXT, IN in_TaskSuccessPolicy TEXT, IN in_TaskFailurePolicy TEXT)
BEGIN
    UPDATE Orchestration
    SET Steps = in_Steps, TaskSuccessPolicy = in_TaskSuccessPolicy, TaskFailurePolicy = in_TaskFailurePolicy
    WHERE HostName = in_HostName AND WorkflowTypeName = in_WorkflowTypeName;
END //

CREATE PROCEDURE Orchestration_Delete(IN in_HostName VARCHAR(255), IN in_WorkflowTypeName VARCHAR(255))
BEGIN
    DELETE FROM Orchestration WHERE HostName = in_HostName AND WorkflowTypeName = in_WorkflowTypeName;
END //

DELIMITER ;
