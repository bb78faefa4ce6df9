-- GeoCampus : tables du projet Supabase (PostgreSQL) et données initiales.
-- The Supabase project's tables, read and written by SupaDataBase and GeoCampusLocalDB.
-- Rerunning this file resets the database: every table is dropped, created again and seeded.
-- Les comptes initiaux (super admin et AdminU) sont à changer après la première connexion.

DROP TABLE IF EXISTS traitement CASCADE;
DROP TABLE IF EXISTS demande CASCADE;
DROP TABLE IF EXISTS compte CASCADE;
DROP TABLE IF EXISTS salle CASCADE;
DROP TABLE IF EXISTS infrastructure CASCADE;
DROP TABLE IF EXISTS surface CASCADE;
DROP TABLE IF EXISTS typecompte CASCADE;
DROP TABLE IF EXISTS typedesurface CASCADE;
DROP TABLE IF EXISTS photodestination CASCADE;
DROP TABLE IF EXISTS positiongeo CASCADE;

-- Positions in the map's spherical-Mercator metres: latitude = Y (northing), longitude = X (easting).
CREATE TABLE positiongeo (
    idpositiongeo serial PRIMARY KEY,
    latitude double precision,
    longitude double precision
);

-- URL publique de la photo dans le bucket "photos".
CREATE TABLE photodestination (
    idphotodestination serial PRIMARY KEY,
    cheminversdestination text
);

CREATE TABLE typedesurface (
    idtypesurface int PRIMARY KEY,
    nomtypesurface text
);

-- 0 super admin, 1 admin de l'université (AdminU), 2 admin d'une école (AdminE).
CREATE TABLE typecompte (
    idtypecompte int PRIMARY KEY,
    nomtypecompte text
);

-- Terrains de sport et autres surfaces extérieures.
CREATE TABLE surface (
    idsurface serial PRIMARY KEY,
    nom text,
    description text,
    idtypesurface int,
    idphotodestination int,
    idpositiongeo int
);

-- Écoles et bâtiments ; datecreationecole au format "yyyy-MM-ddTHH:mm:ssZ".
CREATE TABLE infrastructure (
    idinfrastructure serial PRIMARY KEY,
    nom text,
    description text,
    datecreationecole text,
    nomdirigeant text,
    idphotodestination int,
    idpositiongeo int
);

-- Tag 'n/a' = salle ordinaire ; any other tag marks a special room.
CREATE TABLE salle (
    idsalle serial PRIMARY KEY,
    nom text,
    description text,
    proprio text,
    contenance int,
    disponibilite boolean,
    tag text DEFAULT 'n/a',
    idphotodestination int,
    idpositiongeo int
);

-- motdepasse : SHA-256 du mot de passe (UTF-8), en hexadécimal minuscule, jamais en clair.
CREATE TABLE compte (
    idcompte serial PRIMARY KEY,
    email text UNIQUE,
    motdepasse text,
    proprietaire text,
    idtypecompte int
);

-- Demandes de salle : idcompte = expéditeur, idstruct = la salle, nomcomptereceveur = son proprio.
CREATE TABLE demande (
    iddemande serial PRIMARY KEY,
    objet text,
    messagedemande text,
    nomecole text,
    idcompte int,
    datedebut text,
    datefin text,
    dateenvoie text,
    idstruct int,
    nomcomptereceveur text
);

-- Réponse (verdict) donnée à une demande ; idcompte = le compte qui l'a traitée.
CREATE TABLE traitement (
    idtraitement serial PRIMARY KEY,
    verdict boolean,
    datedutraitement text,
    idcompte int,
    messagedereponse text,
    objet text,
    iddemande int
);

INSERT INTO typedesurface (idtypesurface, nomtypesurface) VALUES
    (1, 'Terrain de football'),
    (2, 'Terrain de volleyball'),
    (3, 'Terrain de handball'),
    (4, 'Terrain de basketball'),
    (5, 'Terrain de tennis');

INSERT INTO typecompte (idtypecompte, nomtypecompte) VALUES
    (0, 'SupAdmin'),
    (1, 'AdminU'),
    (2, 'AdminE');

-- Comptes initiaux, à changer après la première connexion.
INSERT INTO compte (email, motdepasse, proprietaire, idtypecompte) VALUES
    ('superadmin@geocampus.example', encode(sha256(convert_to('SuperAdmin#2024', 'UTF8')), 'hex'), 'GEOCAMPUS', 0),
    ('adminu@geocampus.example', encode(sha256(convert_to('AdminU#2024', 'UTF8')), 'hex'), 'RECTORAT', 1);
