<?php
// Recovery engine: decrypts one document of a local backup copy. BackupDocuments.Export sends the
// settings as JSON on standard input; each failure writes one sentence to standard error and exits 1.
function fail($message){fwrite(STDERR,$message);exit(1);}
// Data is a secretbox nonce followed by the secretbox; false when the key doesn't open it.
function open($data,$key){try{return sodium_crypto_secretbox_open(substr($data,SODIUM_CRYPTO_SECRETBOX_NONCEBYTES),
    substr($data,0,SODIUM_CRYPTO_SECRETBOX_NONCEBYTES),$key);}catch(SodiumException $e){return false;}}
$in=json_decode(stream_get_contents(STDIN),true);
$index=json_decode((string)@file_get_contents($in['source'].'/index.json'),true);
$path=$index['files'][$in['entry']]['path']??fail('Document absent de l’index de la sauvegarde.');
// The vault, after its 8-byte header when named, holds the pwhash salt then the backup's key in a
// secretbox under the key derived from the password.
$vault=(string)@file_get_contents($in['vault']);if($in['named'])$vault=substr($vault,8);
try{$key=sodium_crypto_pwhash(SODIUM_CRYPTO_SECRETBOX_KEYBYTES,$in['password'],substr($vault,0,SODIUM_CRYPTO_PWHASH_SALTBYTES),
    SODIUM_CRYPTO_PWHASH_OPSLIMIT_INTERACTIVE,SODIUM_CRYPTO_PWHASH_MEMLIMIT_INTERACTIVE,SODIUM_CRYPTO_PWHASH_ALG_ARGON2ID13);
    $master=open(substr($vault,SODIUM_CRYPTO_PWHASH_SALTBYTES),$key);}catch(SodiumException $e){$master=false;}
if($master===false||strlen($master)!==SODIUM_CRYPTO_SECRETBOX_KEYBYTES)fail('Mot de passe incorrect ou coffre endommagé.');
$plain=open((string)@file_get_contents($in['source'].'/'.$path),$master);
if($plain===false)fail('Document endommagé dans la sauvegarde.');
// Mode x never overwrites an existing destination.
$output=@fopen($in['destination'],'x')?:fail('Le fichier de destination existe déjà.');
if(fwrite($output,$plain)!==strlen($plain)||!fclose($output))fail('Écriture du document impossible.');
